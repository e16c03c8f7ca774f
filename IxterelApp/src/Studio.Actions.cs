/*
 * Event handlers of the main window that pass user actions to a backend through Call, using an
 * operation name and an anonymous payload. The returned dictionaries are stored in shared fields
 * (book, settings, jobReport) and the view is redrawn. Draft creation starts a job and polls its
 * status until it reports done. Template and address-book changes ask for confirmation before they
 * overwrite or delete. Mail settings are edited in place in the dictionary c, which also decides
 * which provider panels are visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Ixterel.App {
internal partial class Studio : Window {
  async Task RefreshBook(){
    book=await Call("address-book",new{action="list"});
  }
  /// <summary>
  /// Polls every 350 ms and checks done only after each status call, so at least one status request
  /// is made. With 3 rows of 10 the status reads "3 / 10".
  /// </summary>
  async Task StartDrafts(Dictionary<string,object>[] periods,Secret pw){
    var resultId=Data.S(exported,"resultId");
    var job=await Call("start",new{resultId,period=Data.S(periods[periodIndex],"value"),imapPassword=pw.Value,includePasswordDraft=includePassword});
    do{
      await Task.Delay(350);
      jobReport=await Call("status",new{resultId,jobId=Data.S(job,"jobId")});
      status.Text="Entwürfe vorbereiten  ·  "+Data.Arr(jobReport,"rows").Length+" / "+Data.N(jobReport,"total");
    }while(!Data.Yes(jobReport,"done"));
    Drafts();
  }
  async Task SaveCorrection(Dictionary<string,object> r,TextBox input,string lang,CheckBox keep){
    // IsChecked is nullable, and comparing it with true treats an unset checkbox as not
    // persisting.
    var result=await Call("contact",new{resultId=Data.S(exported,"resultId"),employee=Data.S(r,"employee"),email=input.Text,language=lang,persist=keep.IsChecked==true});
    if(Data.S(result,"workbookWarning")!="")Warn(Data.S(result,"workbookWarning"));
    await RefreshBook();
    jobReport=null;Drafts();
  }
  void UseSuggestion(TextBox input,Dictionary<string,object> suggestion){input.Text=Data.S(suggestion,"email");}
  /// <summary>
  /// Index 0 is the placeholder entry and maps to an empty name.
  /// </summary>
  void PickTemplate(string[] names,TextBox name,int i){name.Text=i==0?"":names[i];}
  void TemplateAction(string action,string[] names,TextBox name,ComboBox pick){
    // Save takes the typed name and the other actions take the picked one, so picking index 0
    // yields "".
    var key=action=="save"?name.Text.Trim():pick.SelectedIndex==0?"":names[pick.SelectedIndex];
    // Load may continue with an empty key.
    if(action!="load"&&key==""){Warn("Bitte einen Vorlagennamen wählen.");return;}
    // && binds before ||, so every delete asks, but a save asks only when it would overwrite an
    // existing name.
    if(action=="delete"||action=="save"&&names.Contains(key)){
      if(!Confirm("Vorlage „"+key+"“ "+(action=="save"?"überschreiben":"löschen")+"?","Bitte bestätigen","Fortfahren"))return;
    }
    if(action=="load"&&dirty&&!Confirm("Nicht gespeicherte Änderungen verwerfen?","Bitte bestätigen","Fortfahren"))return;
    Run(async()=>{
      settings=await Call("templates",new{action,name=key,templates=Data.Obj(settings,"templates")});
      // A successful call clears the unsaved flag and stops the pending autosave.
      dirty=false;autosave.Stop();saveState="Gespeichert";Draw();
    },false);
  }
  bool IsSelectedClient(Dictionary<string,object> c,Dictionary<string,object> item){return Data.S(item,"id")==Data.S(c,"mailClient");}
  void SelectClient(Dictionary<string,object> c,Dictionary<string,object>[] clients,int i){c["mailClient"]=Data.S(clients[i],"id");c["provider"]=Data.S(clients[i],"method");}
  /// <summary>
  /// Index 0 selects the first option and any other index selects the second, as in the next three
  /// selectors.
  /// </summary>
  void SelectLanguage(Dictionary<string,object> c,int i){c["defaultLanguage"]=i==0?"DE":"RU";}
  void SelectSecurity(Dictionary<string,object> c,int i){c["imapSecurity"]=i==0?"tls":"starttls";}
  void SelectAuth(Dictionary<string,object> c,int i){c["imapAuth"]=i==0?"password":"microsoft";}
  void SelectPasswordMode(Dictionary<string,object> c,int i){c["imapPasswordMode"]=i==0?"session":"windows";}
  TextBox MailField(Dictionary<string,object> c,string k){return Input(Data.S(c,k),v=>{c[k]=v;},39);}
  string PickFolder(string[] folders,TextBox folder,int i){folder.Text=folders[i];return folders[i];}
  void ShowProvider(Dictionary<string,object> c,Button create,StackPanel imap,Grid graph){
    bool server=Data.S(c,"provider")=="imap"||Data.S(c,"provider")=="bluemail";
    create.Visibility=imap.Visibility=server?Visibility.Visible:Visibility.Collapsed;
    // Because && binds first, the Graph panel shows for imap or bluemail with Microsoft auth, or
    // for the graph provider.
    graph.Visibility=server&&Data.S(c,"imapAuth")=="microsoft"||Data.S(c,"provider")=="graph"?Visibility.Visible:Visibility.Collapsed;
  }
  void MailAction(string op,Dictionary<string,object> c,Secret pw,string listed,Dictionary<string,object> report){
    Run(async()=>{
      if(op=="discover"){
        var candidate=Data.Obj(await Call(op,new{username=Data.S(c,"username"),imapUsername=Data.S(c,"imapUsername")}),"candidate");
        if(candidate==null){Warn("Keine sicheren Einstellungen gefunden. Bitte von Hand eintragen.");return;}
        // Maps lowercase candidate keys to prefixed settings, e.g. "Host" reads candidate["host"]
        // into c["imapHost"].
        foreach(var key in new[]{"Host","Port","Security"})c["imap"+key]=candidate[key.ToLowerInvariant()];
        Configure(c,pw.Value,null);
        return;
      }
      if(op=="create-folder"){
        // Names the suggested folder when the report has one, otherwise the configured imapFolder.
        if(!Confirm("Entwurfsordner "+(Data.S(report,"suggestedFolder")==""?Data.S(c,"imapFolder"):Data.S(report,"suggestedFolder"))+" auf dem Server anlegen?","Bitte bestätigen","Fortfahren"))return;
      }
      var result=await Call(op,new{config=c,imapPassword=pw.Value,listedFolder=listed,suggestedFolder=Data.S(report,"suggestedFolder")});
      if(op=="configure"){
        // For configure, the result replaces the whole settings object.
        settings=result;Draw();
        if(Data.S(result,"credentialWarning")!="")Warn(Data.S(result,"credentialWarning"));
        return;
      }
      // Other operations may return a folder, which overwrites imapFolder, and may return fresh
      // settings.
      if(Data.S(result,"folder")!="")c["imapFolder"]=Data.S(result,"folder");
      if(Data.Obj(result,"settings")!=null)settings=Data.Obj(result,"settings");
      Configure(c,pw.Value,result);
    },false);
  }
  /// <summary>
  /// A negative index marks a new entry, so it is added instead of edited.
  /// </summary>
  void SaveBookEntry(Dictionary<string,object> row,int idx){BookSave(idx<0?"add":"edit",row,idx);}
  void BookSave(string op,Dictionary<string,object> row,int idx){
    Run(async()=>{
      if(op=="delete"&&!Confirm("Kontakt aus dem Adressbuch löschen?","Bitte bestätigen","Fortfahren"))return;
      // The current book revision is sent with the change, and the reply replaces book.
      book=await Call("address-book",new{action=op,revision=Data.S(book,"revision"),index=idx,entry=row});
      Draw();
    },false);
  }
}
}
