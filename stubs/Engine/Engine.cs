/*
 * Stand-in for SELRIZO-Engine.exe, the separate engine program that the window drives through
 * Bridge. The real engine (payroll PDF analysis, text recognition, PDF encryption, IMAP drafts) is
 * not part of this repository and is not rebuilt here. This stand-in reads one request line
 * {"cmd":…,"data":…} at a time from standard input and writes one reply line. It keeps in memory
 * what follows from its input (acceptance, language and mail settings, whether a session password
 * was given, theme, templates and presets, the address book with its revision) and answers every
 * other command with an {"error": …} line naming itself. It ends when its standard input closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

static class Engine {
 static readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=80000000};
 static bool accepted,night,session;
 static readonly Dictionary<string,object> config=new Dictionary<string,object>();
 static Dictionary<string,object> templates=new Dictionary<string,object>{{"DE",new Dictionary<string,object>()},{"RU",new Dictionary<string,object>()}};
 static readonly Dictionary<string,object> presets=new Dictionary<string,object>();
 static string activeTemplate="";
 static List<object> rows=new List<object>();
 static int revision;

 static void Main(){
  var input=new StreamReader(Console.OpenStandardInput(),new UTF8Encoding(false));
  var output=new StreamWriter(Console.OpenStandardOutput(),new UTF8Encoding(false)){AutoFlush=true};
  string line;
  while((line=input.ReadLine())!=null){
   object reply;
   try{
    var request=json.DeserializeObject(line) as Dictionary<string,object>;
    if(request==null)throw new InvalidDataException("Ungültige Anfrage.");
    reply=Answer(request.ContainsKey("cmd")?Convert.ToString(request["cmd"]):"",(request.ContainsKey("data")?request["data"] as Dictionary<string,object>:null)??new Dictionary<string,object>());
   }catch(Exception error){reply=new Dictionary<string,object>{{"error",error.Message}};}
   output.WriteLine(json.Serialize(reply));
  }
 }

 static string Text(Dictionary<string,object> data,string key){object v;return data.TryGetValue(key,out v)?Convert.ToString(v):"";}

 static object Answer(string cmd,Dictionary<string,object> data){
  switch(cmd){
   case "init":return new Dictionary<string,object>{{"types",new Dictionary<string,object>()},{"pdf",false},{"theme",night},{"legacy",false},{"accepted",accepted}};
   case "profile-info":return new Dictionary<string,object>{{"vault",""},{"profile",""}};
   case "settings.SaveLanguage":config["defaultLanguage"]=Text(data,"language");return Settings();
   case "settings.AcceptLicense":
   case "accept":accepted=true;return new Dictionary<string,object>{{"accepted",true}};
   case "settings":
    if(Text(data,"action")=="theme")night=Equals(data["night"],true);
    if(Text(data,"action")=="session")Merge(data);
    return Settings();
   case "setSession":session=Text(data,"imapPassword")!="";return Settings();
   case "configure":Merge(data);return Settings();
   case "templates":return Templates(Text(data,"action"),Text(data,"name"),data.ContainsKey("templates")?data["templates"] as Dictionary<string,object>:null);
   case "address-book":return Book(data);
   default:throw new NotSupportedException("Die Engine-Attrappe kann „"+cmd+"“ nicht ausführen.");
  }
 }

 /// <summary>Takes the mail and language settings the window sends as config.</summary>
 static void Merge(Dictionary<string,object> data){
  var sent=data.ContainsKey("config")?data["config"] as Dictionary<string,object>:null;
  if(sent!=null)foreach(var pair in sent)config[pair.Key]=pair.Value;
 }

 static Dictionary<string,object> Settings(){
  return new Dictionary<string,object>{{"config",config},{"templates",templates},{"templatePresets",presets.Keys.ToArray()},{"activeTemplate",activeTemplate},{"mailClients",new object[0]},{"theme",night},{"hasSessionPassword",session}};
 }

 static object Templates(string action,string name,Dictionary<string,object> sent){
  if(action=="autosave"||action=="save"){if(sent!=null)templates=sent;}
  if(action=="save"){presets[name]=json.Deserialize<Dictionary<string,object>>(json.Serialize(templates));activeTemplate=name;}
  else if(action=="load"){
   if(name!=""&&!presets.ContainsKey(name))throw new KeyNotFoundException("Vorlage „"+name+"“ fehlt.");
   if(name!="")templates=json.Deserialize<Dictionary<string,object>>(json.Serialize(presets[name]));
   activeTemplate=name;
  }else if(action=="delete"){presets.Remove(name);if(activeTemplate==name)activeTemplate="";}
  else if(action!="autosave")throw new NotSupportedException("Unbekannte Vorlagenaktion „"+action+"“.");
  return Settings();
 }

 static object Book(Dictionary<string,object> data){
  string action=Text(data,"action");
  if(action!="list"){
   // A change is taken only against the revision the window last saw.
   if(Text(data,"revision")!=revision.ToString())throw new InvalidOperationException("Das Adressbuch wurde inzwischen geändert. Bitte laden Sie es neu.");
   int index=data.ContainsKey("index")?Convert.ToInt32(data["index"]):-1;
   if(action=="add")rows.Add(data["entry"]);
   else if(action=="edit"){Row(index);rows[index]=data["entry"];}
   else if(action=="delete"){Row(index);rows.RemoveAt(index);}
   else if(action=="replace")rows=((object[])data["rows"]).ToList();
   else if(action=="delete-selected"){foreach(int i in ((object[])data["indices"]).Select(Convert.ToInt32).Distinct().OrderByDescending(i=>i)){Row(i);rows.RemoveAt(i);}}
   else throw new NotSupportedException("Unbekannte Adressbuchaktion „"+action+"“.");
   revision++;
  }
  // contactCount is the number of rows with an e-mail address, which the book's header shows.
  return new Dictionary<string,object>{{"rows",rows.ToArray()},{"revision",revision.ToString()},{"contactCount",rows.Count(row=>row is Dictionary<string,object> entry&&Text(entry,"email")!="")}};
 }

 static void Row(int index){if(index<0||index>=rows.Count)throw new ArgumentOutOfRangeException("index","Kein Kontakt an dieser Stelle.");}
}
