/*
 * Assigns scanned pages to employees, edits employee details, fills in missing contact data and
 * runs text recognition on photos in the background. Page assignments and employee edits change
 * the shared employees array and analysis dictionary on the owning Studio. They then clear
 * exported and jobReport, so a new export is needed, and redraw. RecognizePhotos works through
 * pending photos one at a time on a worker thread and drops results for photos that were changed
 * or removed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Ixterel.App {
partial class Studio : Window {
 private sealed partial class ContactCompletion {
  // The window, the analysis plan with its revision, the typed entries and the plan's missing
  // people, paired with entries by position.
  public Studio owner; public Dictionary<string,object> plan; public List<Dictionary<string,object>> entries; public Dictionary<string,object>[] missing;
  /// <summary>
  /// entries and missing are paired by position. For example, if missing[0] lists indexes 2 and 5,
  /// employees 2 and 5 both receive entries[0]'s e-mail and language. Local data changes only after
  /// the call returns without throwing.
  /// </summary>
  public async Task CompleteContacts() {
   await owner.Call("complete-contacts",new{entries=entries,revision=Data.S(plan,"revision")});
   // The e-mail is trimmed; the language is copied as is.
   for (int n=0;n<entries.Count;n++) { foreach(var i in Data.Arr(missing[n],"indexes")) { var e=owner.employees[Convert.ToInt32(i)];e["email"]=Data.S(entries[n],"email").Trim();e["language"]=Data.S(entries[n],"language"); } }
   await owner.RefreshBook();owner.Draw();
  }
 }
 /// <summary>
 /// The setters write into item as typed, with no trimming.
 /// </summary>
 private sealed class ContactEntry { public ContactCompletion owner; public Dictionary<string,object> item; public ContactEntry(){}
  public void SetEmail(string s){item["email"]=s;}
  public void SetLanguage(string s){item["language"]=s;}
 }
 private async Task OpenSupport() {
  // The window's native handle is passed as a 64-bit number.
  var r=await Call("support",new{sample=true,hwnd=new System.Windows.Interop.WindowInteropHelper(this).Handle.ToInt64()});
  if(!Data.Yes(r,"opened"))Warn("Bitte schreiben Sie an support@herstellerdienst.example. Verwenden Sie ausschließlich erfundene Daten.");
 }
 private sealed class PageAssignment {
  public Dictionary<string,object>[] pages; public Dictionary<string,object> pg; public string[] keys; public ComboBox kind,list; public TextBox first,last,period; public StackPanel fields; public Image img; public Grid pane; public Studio owner; public int index;
  /// <summary>
  /// Entry 0 of the person list means "new person", so the name and period fields show only then.
  /// </summary>
  public void ToggleFields(object sender,SelectionChangedEventArgs args){fields.Visibility=list.SelectedIndex==0?Visibility.Visible:Visibility.Collapsed;}
  public void Assign(){
   // Type entry 0 counts as no selection; keys lines up with the type list's items. id is the
   // page's own personnel number.
   if(kind.SelectedIndex<1||list.SelectedIndex<0){owner.Warn("Bitte Dokumenttyp und Person auswählen.");return;}var t=keys[kind.SelectedIndex];bool newPerson=list.SelectedIndex==0;var f=first.Text.Trim();var l=last.Text.Trim();string id=Data.S(pg,"employeeId");
   if(newPerson&&(f==""||l==""||period.Text.Trim()=="")){owner.Warn("Bitte Namen und Abrechnungsmonat ergänzen.");return;}
   // "first last" is compared with every existing full name, ignoring case.
   if(newPerson&&owner.employees.Any(e=>string.Equals(owner.Full(e),f+" "+l,StringComparison.OrdinalIgnoreCase))){owner.Warn("Name bereits vorhanden. Wählen Sie die passende Person oder verarbeiten Sie gleichnamige Personen getrennt.");return;}
   // An existing person sits at list index minus one, because entry 0 is the new-person choice.
   var emp=newPerson?new Dictionary<string,object>{["firstName"]=f,["surname"]=l,["name"]=f+" "+l,["employeeId"]=id,["email"]="",["language"]="",["warnings"]=new object[0],["period"]=period.Text.Trim(),["documents"]=new Dictionary<string,object>{["payroll"]=new object[0],["sv"]=new object[0],["lst"]=new object[0]}}:owner.employees[list.SelectedIndex-1];
   // Leading zeros are ignored: "00123" matches "123", but "124" does not. The check runs only
   // when both numbers are present.
   if(id!=""&&Data.S(emp,"employeeId")!=""){string a=id.TrimStart('0'),b=Data.S(emp,"employeeId").TrimStart('0');if(!string.Equals(a,b,StringComparison.OrdinalIgnoreCase)){owner.Warn("Die Personalnummern stimmen nicht überein. Bitte getrennt verarbeiten.");return;}}
   if(!owner.Confirm("Seite "+Data.N(pg,"pageNo")+" aus „"+Data.S(pg,"fileName")+"“ zu "+owner.Full(emp)+" hinzufügen? Ein früherer Export muss danach neu erstellt werden.","Zuordnung prüfen","Zuordnen"))return;
   // The page is appended under the chosen type. The employee takes the page's number only if it
   // had none.
   var docs=Data.Obj(emp,"documents");pg["docType"]=t;docs[t]=Data.Arr(docs,t).Concat(new object[]{pg}).ToArray();if(Data.S(emp,"employeeId")=="")emp["employeeId"]=id;
   if(Data.Yes(pg,"provisional"))emp["needsDraftReview"]=true;if(Data.Yes(pg,"ocr"))emp["needsOcrReview"]=true;
   if(newPerson)owner.employees=owner.employees.Concat(new Dictionary<string,object>[]{emp}).ToArray();
   // unassigned is rebuilt without position index; the same position is dropped from excluded.
   owner.analysis["unassigned"]=pages.Where((p,i)=>i!=index).ToArray();
   owner.analysis["excluded"]=Data.Arr(owner.analysis,"excluded").Where((p,i)=>i!=index).ToArray();
   // Any earlier export and report become invalid, and the filter and review-only view are reset.
   owner.exported=owner.jobReport=null;owner.reviewOnly=false;owner.query="";owner.Draw();
  }
  public async Task ShowPreview() {
   // pageNo counts from 1, while the pdf index counts from 0.
   var p=await owner.Call("pdf",new{uploadId=Data.S(pg,"uploadId"),index=Data.N(pg,"pageNo")-1});img.Source=Studio.Decode(Data.S(p,"picture"));owner.Popup("Seite zuordnen",pane,930,null);
  }
 }
 private sealed class EmployeeEditor {
  public TextBox first,last,period,email; public string lang; public Dictionary<string,object>[] pages; public Action<Dictionary<string,object>> updateHelp; public Image img; public TextBlock msg; public int generation;public Studio owner; public Dictionary<string,object> m;
  public void SetLanguage(string v){lang=v;}
  public IEnumerable<Dictionary<string,object>> Documents(string k){return Data.Rows(Data.Obj(m,"documents"),k);}
  public async void ShowPage(int i) {
   // Each call bumps generation and keeps its own token. A slower, older load that finishes later
   // sees a mismatch and drops its picture or error.
   updateHelp(pages[i]);generation++;var token=generation;img.Source=null;msg.Text="Vorschau laden …";
   try{
    var pg=pages[i];var p=await owner.Call("pdf",new{uploadId=Data.S(pg,"uploadId"),index=Data.N(pg,"pageNo")-1});
    if(generation!=token)return;img.Source=Studio.Decode(Data.S(p,"picture"));msg.Text="Zum Vergrößern auf die Seite klicken";
   }catch(Exception ex){if(generation==token)msg.Text=ex.Message;}
  }
  public void Save(){
   string f=first.Text.Trim(),l=last.Text.Trim();if(f==""||l==""){owner.Warn("Bitte Vor- und Nachnamen ergänzen.");return;}
   // The check asks only when the trimmed name differs from the stored one and an e-mail is filled
   // in.
   if((f!=Data.S(m,"firstName")||l!=Data.S(m,"surname"))&&email.Text!=""&&!owner.Confirm("Gehört die eingetragene E-Mail-Adresse zur korrigierten Person?","Bitte bestätigen","Fortfahren"))return;
   if(owner.exported!=null&&!owner.Confirm("Für geänderte Daten ist ein neuer Export erforderlich. Fortfahren?","Bitte bestätigen","Fortfahren"))return;
   m["firstName"]=f;m["surname"]=l;m["name"]=f+" "+l;m["email"]=email.Text.Trim();m["language"]=lang;m["period"]=period.Text.Trim();owner.exported=owner.jobReport=null;owner.Draw();
  }
 }

 private sealed class OcrRequest {
  public object args;
  public Studio owner;
  public Dictionary<string, object> Recognize()
  {
   return owner.ocrBridge.Ask("recognize", args);
  }
 }

 async void RecognizePhotos() {
  // reading stops a second loop from starting; finally clears it even on failure.
  if(reading||closing)return;reading=true;
  try{
   await Task.Delay(150);
   while(!closing){
   Func<Dictionary<string,object>> read=null;OcrRequest request = new OcrRequest();
   request.owner=this;
   // While busy, the loop polls every 125 ms.
   if(busy){await Task.Delay(125);continue;}
   var photo=photos.FirstOrDefault(x=>x.pending);if(photo==null)break;
   // If revision changes during recognition, the result is dropped and the photo stays pending, so
   // the next pass reads it again.
   int revision=photo.revision;request.args=photo.Args(false,null,false,false,0,0,false);
   Dictionary<string,object> r;
   // The bridge starts on first use. After a failure it is disposed and set to null, so the next
   // photo starts a fresh one.
   try{if(ocrBridge==null){ocrBridge=new Bridge();ocrBridge.Start(true);}
    if(read==null)read=request.Recognize;
    r=await Task.Run(read);
   }catch(Exception){if(closing)break;if(ocrBridge!=null)ocrBridge.Dispose();ocrBridge=null;r=new Dictionary<string,object>{["reason"]="Texterkennung nicht verfügbar."};}
   if(closing)break;
   if(photo.revision==revision&&photos.Contains(photo)){photo.pending=false;photo.linked=Data.S(r,"healthCardLink");photo.reason=Data.S(r,"reason");
    // The manual flags keep user-entered values from being overwritten.
    if(Data.S(r,"status")=="matched"){if(!photo.manualType)photo.kind=Data.S(r,"documentType");if(!photo.manualFirst)photo.first=Data.S(r,"firstName");if(!photo.manualLast)photo.last=Data.S(r,"lastName");if(photo.first==""||photo.last=="")photo.reason+=" Namen ergänzen.";}else photo.reason+=" Bitte Dokumenttyp prüfen.";
    if(!photo.manualName)photo.name=Proposed(photo);LinkPhotos();if(refreshFields!=null)refreshFields();
   }
  }
  }finally{reading=false;}
 }
 private sealed partial class PhotoImport {
  public Studio owner;
  public bool replace;
  public string[] paths;
  internal sealed class PathMatch {
   public PhotoImport outer;
   public string path;
   /// <summary>
   /// File paths are compared ignoring case.
   /// </summary>
   public bool Matches(Photo p){return string.Equals(p.@file,path,StringComparison.OrdinalIgnoreCase);}
  }
 }
}
}
