/*
 * Handles the address-book side of the window: filtering and paging contacts, checkbox selection,
 * export and delete of chosen rows, import, saving result files and page analysis. The methods
 * share state: rows, indices (the row numbers that match the current search), selection (a set of
 * row numbers) and checkboxes (only the boxes on the visible page). Export and delete read the
 * book's revision when the menu or dialog opens and send it to Call together with the row numbers.
 * Search resets the selection and indices, so the selection counts shown afterwards refer to the
 * new result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixterel.App {
    internal partial class Studio : Window {
        // The address-book page that Book builds: the rows, the positions matching the search, the
        // selected positions, the boxes of the listed rows and the controls that show them.
        Dictionary<string,object>[] rows;
        int[] indices;
        HashSet<int> selection;
        Dictionary<int,CheckBox> checkboxes;
        Action sync;
        CheckBox all;
        TextBlock count;
        StackPanel list,pages,actions;
        ScrollViewer viewport;
        int paging;
        // Excel-Export: Adressbuch als unverschlüsselte .xlsx speichern
        void Export(int[] ids,string revision) {
            // Nothing happens if the user declines, and the folder is asked for only after
            // confirmation; a null folder ends the export.
            if (!Confirm(ids.Length + " Kontakte als unverschlüsselte Excel-Datei speichern? Bitte wählen Sie einen geschützten Ordner.","Kontakte exportieren","Ordner wählen")) return;
            string dir=Folder(); if(dir==null) return;
            Run(async delegate(){
                Done("Datei gespeichert", await Call("list",new{kind="book",filename="Mitarbeiteradressen.xlsx",folder=dir,revision=revision,indices=ids}));
            });
        }
        /// <summary>
        /// Offers up to three scopes. Sorted selection appears only when something is selected.
        /// Search results appear only when the search hides some rows, e.g. 40 of 250. All rows are
        /// always offered.
        /// </summary>
        void ExportMenu(){
            if(rows.Length==0){Warn("Das Adressbuch ist leer.");return;}
            string revision=Data.S(book,"revision");
            // The revision is read once, so every button exports against the same book state.
            Action<int[]> save=ids=>Export(ids,revision);
            StackPanel s=V(Note("Die Excel-Datei enthält Namen, E-Mail-Adressen und Sprachangaben. Sie ist nicht verschlüsselt.",null));
            if(selection.Count>0)Add(s,Gap(ActionBtn("Auswahl exportieren ("+selection.Count+")",()=>save(selection.OrderBy(i=>i).ToArray()),"upload",true),0,17,0,0),0,0);
            if(indices.Length>0&&indices.Length<rows.Length)Add(s,Gap(ActionBtn("Suchergebnisse exportieren ("+indices.Length+")",()=>save(indices),"upload",selection.Count==0),0,12,0,0),0,0);
            Add(s,Gap(ActionBtn("Alle Kontakte exportieren ("+rows.Length+")",()=>save(Enumerable.Range(0,rows.Length).ToArray()),"upload",selection.Count==0&&indices.Length==rows.Length),0,12,0,0),0,0);
            // Explains that "all" also includes rows the current search hides.
            if(indices.Length<rows.Length)Add(s,Gap(Note("Alle Kontakte umfasst auch ausgeblendete Suchergebnisse.",null),0,12,0,0),0,0);
            Popup("Excel exportieren",s,540);
        }
        void DeleteSelection(){
            if(selection.Count==0)return;
            int[] ids=selection.OrderBy(i=>i).ToArray();string revision=Data.S(book,"revision");
            string question=ids.Length==1?"Diesen Kontakt aus dem Adressbuch löschen?":ids.Length+" Kontakte aus dem Adressbuch löschen?";
            // Shows at most five names. With 8 selected, the text ends with "… und 3 weitere".
            question+="\n\n"+String.Join("\n",ids.Take(5).Select(i=>Full(rows[i])));if(ids.Length>5)question+="\n… und "+(ids.Length-5)+" weitere";
            if(!Confirm(question,"Auswahl löschen","Löschen"))return;
            // The response replaces book before the view is redrawn.
            Run(async delegate(){book=await Call("address-book",new{action="delete-selected",revision=revision,indices=ids});Draw();});
        }
        void SyncSelection(){
            count.Text=selection.Count+" ausgewählt";
            actions.Visibility=selection.Count==0?Visibility.Collapsed:Visibility.Visible;
            all.IsEnabled=indices.Length>0;
            // Compares counts only: 0 selected gives false, 10 of 10 gives true, and 3 of 10 gives
            // null, the indeterminate state.
            all.IsChecked=selection.Count==0?false:selection.Count==indices.Length?true:(bool?)null;
        }
        void ToggleAll(object sender,RoutedEventArgs e){
            // Selecting all adds every filtered row, including rows on other pages. Only the boxes
            // on the visible page are then updated, because checkboxes holds just those.
            if(selection.Count==indices.Length)selection.Clear();else selection.UnionWith(indices);
            foreach(KeyValuePair<int,CheckBox> pair in checkboxes)pair.Value.IsChecked=selection.Contains(pair.Key);
            sync();
        }

        // Statt aller Zeilen zeigen wir nur die passenden Kontakte, je Seite 100. Die Auswahl bleibt beim Blättern erhalten.
        void Search(string s){
            // Clearing keeps the selection from holding rows the new filter hides.
            bookSearch=s;selection.Clear();
            // Case-insensitive substring match on full name plus email. An empty string matches
            // every row, because IndexOf returns 0 for it.
            indices=Enumerable.Range(0,rows.Length).Where(i=>(Full(rows[i])+" "+Data.S(rows[i],"email")).IndexOf(s,StringComparison.OrdinalIgnoreCase)>=0).ToArray();
            sync();
            // The draw closure reads paging, the page offset. The paging buttons change it and call
            // draw again.
            paging=0;Action draw=null;
            draw=()=>{
                // Resetting checkboxes keeps it in step with the 100 rows drawn below.
                list.Children.Clear();pages.Children.Clear();viewport.ScrollToTop();checkboxes.Clear();
                foreach(int row in indices.Skip(paging).Take(100)){
                    int k=row;Dictionary<string,object> r=rows[row];
                    Grid line=G("1.15* 1.4* .58* 22","*");
                    Add(line,Person(r),0,0);
                    // A missing email shows a prompt in amber instead of the address.
                    Add(line,T(Data.S(r,"email")==""?"Adresse ergänzen":Data.S(r,"email"),14,Data.S(r,"email")==""?amber:ink),1,0);
                    Add(line,T(Data.S(r,"language")=="RU"?"Russisch":Data.S(r,"language")=="DE"?"Deutsch":"Standard",14,muted),2,0);
                    Add(line,Icon("next",muted,15,1.75),3,0);
                    Button open=Click(line,Full(r),()=>ChangeEntry(k),null,fog);open.Height=62;
                    Grid wrap=G("36 *","*");
                    CheckBox box=Check("",selection.Contains(k),v=>{if(v)selection.Add(k);else selection.Remove(k);sync();});
                    AutomationProperties.SetName(box,Full(r)+" auswählen");checkboxes.Add(k,box);
                    Add(wrap,Gap(box,15,0,0,0),0,0);Add(wrap,open,1,0);Add(list,wrap,0,0);Add(list,Rule(false),0,0);
                }
                if(indices.Length==0)Add(list,Gap(Align(T("Keine Kontakte",14,muted),HorizontalAlignment.Center,VerticalAlignment.Center),0,32,0,0),0,0);
                // Paging appears only above 100 matches. At offset 200 with 250 matches, it reads
                // "201 – 250 / 250". Weiter stops at the last page and Zurück stops at 0.
                if(indices.Length>100)Add(pages,Align(H(Tool("prev","Zurück",()=>{paging=Math.Max(paging-100,0);draw();},34,18),T((paging+1)+" – "+Math.Min(paging+100,indices.Length)+" / "+indices.Length,14,null),Tool("next","Weiter",()=>{if(paging+100<indices.Length)paging+=100;draw();},34,18)),HorizontalAlignment.Center,VerticalAlignment.Center),0,0);
            };
            draw();
        }
        void ImportBook(string[] files){
            // Only the first dropped file is imported.
            Run(async delegate(){book=await Call("import",new{path=files[0]});Draw();});
        }
        void SaveResult(string kind,string filename,string folder){
            Run(async delegate(){
                Done("Datei gespeichert", await Call("list",new{kind=kind,filename=filename,folder=folder,resultId=Data.S(exported,"resultId")}));
            });
        }
        async Task AnalyzeSources(){
            status.Text="Seiten zuordnen …";
            // The analysis records become employees, then the view is redrawn and contacts are
            // prompted.
            analysis=await Call("analyze",new{paths=sources});
            employees=Data.Rows(analysis,"records");
            Draw();PromptContacts();
        }
        async Task Clear(){await Call("clear",null);}
    }
}
