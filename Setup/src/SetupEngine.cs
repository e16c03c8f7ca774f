/*
 * Carries out installation, update and removal of the program, keyed to one uninstall registry
 * entry. Install checks that the target can be changed only by administrators, unpacks the
 * embedded zip into a fresh versioned subfolder, copies the embedded uninstaller beside it, sets
 * shortcuts and writes the registration, undoing these steps on failure before removing the
 * previous version. Remove runs in the registered uninstaller: it deletes the listed payload and
 * its own shortcuts, then starts a copy of itself in the Program Files folder with a --cleanup
 * command line. CompleteCleanup, which must run from such a copy, waits for the uninstaller to
 * exit, deletes it and the registration under the installer mutex, then arranges its own deletion.
 * The registry values InstallLocation, UninstallString and CreatedDirectoryCount are the state
 * these separate runs share.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;

static class SetupEngine {
 internal const string Build="6.0.16.0";
 /// <summary>
 /// Uninstall entry read and written by install, removal and cleanup; its values carry the install
 /// location, the uninstaller command, the shortcut choices and the created-directory count between
 /// runs.
 /// </summary>
 const string RegistryPath=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\IXTEREL6";
 /// <summary>
 /// Inventory is the per-version list of unpacked files; Uninstaller names both the embedded
 /// uninstaller resource and its copy in the version folder.
 /// </summary>
 const string Inventory=".ympdf-files",Uninstaller="YMPDF-Uninstall.exe";
 const string CleanupPrefix="YMPDF-cleanup-";
 /// <summary>
 /// Registry value holding how many directories, from the install root upward, setup created, so
 /// that removal climbs no higher.
 /// </summary>
 const string CreatedCount="CreatedDirectoryCount";
 const int PendingDelete=4;
 const int GenericWriteOrAll=0x50000000;
 /// <summary>
 /// The Global prefix puts the mutex in the machine-wide namespace, so FinishRemoval is serialized
 /// against holders in any session.
 /// </summary>
 internal const string InstallerMutex=@"Global\IXTEREL-Installation";
 [DllImport("kernel32.dll",EntryPoint="MoveFileEx",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern bool MoveFileEx(string existing,string target,int flags);
 [DllImport("kernel32.dll",EntryPoint="CreateFile",CharSet=CharSet.Unicode,SetLastError=true)]
 static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("kernel32.dll",EntryPoint="SetFileInformationByHandle",SetLastError=true)]
 static extern bool SetFileInformationByHandle(SafeFileHandle file,int infoClass,ref uint flags,uint size);
 internal static string Target{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"YMPDF");}}
 internal static string StartMenuShortcut{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"YMPDF.lnk");}}
 internal static string DesktopShortcut{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),"YMPDF.lnk");}}
 static string RegisteredLocation(){
  using(RegistryKey k=Registry.LocalMachine.OpenSubKey(RegistryPath))return k==null?null:k.GetValue("InstallLocation") as string;
 }
 /// <summary>
 /// Parent of the registered version folder, or the default root when nothing is registered; throws
 /// when the registered folder name has an unexpected form.
 /// </summary>
 internal static string SuggestedTarget{
  get{return InstallationRoot(RegisteredLocation())??Target;}
 }
 internal static bool SuggestedShortcut(string name,bool fallback){
  using(RegistryKey k=Registry.LocalMachine.OpenSubKey(RegistryPath))return ShortcutChoice(k==null?null:k.GetValue(name),fallback);
 }
 /// <summary>
 /// Only an integer registry value decides: 0 gives false and any other int gives true; a missing
 /// or string value yields fallback.
 /// </summary>
 internal static bool ShortcutChoice(object value,bool fallback){return value is int?(int)value!=0:fallback;}
 internal static string InstallationRoot(string folder){
  // Null or empty input returns null instead of throwing.
  if(string.IsNullOrEmpty(folder))return null;
  if(!Regex.IsMatch(Path.GetFileName(folder),@"^(?:app-[0-9]+(?:\.[0-9]+){3}-[0-9a-f]{8}|Programm [0-9]+\.[0-9]+\.[0-9]+(?: \([0-9]+\))?)\z",RegexOptions.IgnoreCase))
   throw new IOException("Der gespeicherte Programmordner ist ungültig.");
  return Path.GetDirectoryName(folder);
 }
 /// <summary>
 /// Accepts the built-in Administrators group, LocalSystem and one fixed service SID; used both for
 /// directory owners and for the identities in allow rules.
 /// </summary>
 static bool TrustedOwner(SecurityIdentifier id){
  return id.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)||
   id.IsWellKnown(WellKnownSidType.LocalSystemSid)||
   id.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
 }
 /// <summary>
 /// Normalizes and checks an install root and returns the full path without a trailing backslash;
 /// every rejection is an IOException carrying a message for the user.
 /// </summary>
 internal static string ValidateTarget(string input){
  // Requires the drive-letter form such as D:\Apps, which excludes UNC and relative paths.
  if(string.IsNullOrWhiteSpace(input)||!Path.IsPathRooted(input.Trim())||input.Trim().Length<3||input.Trim()[1]!=':'||input.Trim()[2]!='\\')throw new IOException("Wählen Sie einen vollständigen Pfad auf einem lokalen Laufwerk.");
  var folder=Path.GetFullPath(input.Trim()).TrimEnd('\\');
  // A bare drive such as C: gets its backslash back so DirectoryInfo means the drive root, whose
  // null Parent then rejects it; only fixed drives pass.
  var owned=new DirectoryInfo(folder+(folder.Length==2?"\\":""));
  if(owned.Parent==null||new DriveInfo(owned.Root.FullName).DriveType!=DriveType.Fixed)throw new IOException("Wählen Sie einen Programmordner auf einem lokalen Laufwerk.");
  if(File.Exists(folder))throw new IOException("Am gewählten Speicherort befindet sich bereits eine Datei.");
  var builtinCreateRights=FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
  var builtinModifyRights=builtinCreateRights|FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteAttributes|FileSystemRights.WriteExtendedAttributes;
  // creating stays true until the walk upward reaches the first directory that exists.
  bool creating=!owned.Exists;
  // Walks from the folder to the drive root; missing directories are skipped, and each existing
  // one must not be a reparse point and must be owned and writable only by trusted identities.
  for(var directory=owned;directory!=null;directory=directory.Parent){
   if(!directory.Exists)continue;
   CheckDirectory(directory.FullName);
   var acl=directory.GetAccessControl(AccessControlSections.Access|AccessControlSections.Owner);
   // The folder itself, or its nearest existing ancestor when the folder must be created, is
   // checked against the broader modify rights; higher ancestors are checked only for rights that
   // could delete or re-permission children. Example: for a missing C:\Program Files\YMPDF,
   // C:\Program Files is checked with modify rights and C:\ with create rights.
   var builtinRights=creating||directory.FullName.Equals(folder,StringComparison.OrdinalIgnoreCase)?builtinModifyRights:builtinCreateRights;
   bool owningTrusted=TrustedOwner((SecurityIdentifier)acl.GetOwner(typeof(SecurityIdentifier)));
   // Inherit-only rules are ignored because they do not apply to the directory itself; the tested
   // rights also include the GenericWriteOrAll bits.
   bool writableByUnknown=acl
    .GetAccessRules(true,true,typeof(SecurityIdentifier))
    .Cast<FileSystemAccessRule>()
    .Any(rule=>rule.AccessControlType==AccessControlType.Allow&&
     (rule.PropagationFlags&PropagationFlags.InheritOnly)==0&&
     ((int)rule.FileSystemRights&((int)builtinRights|GenericWriteOrAll))!=0&&
     !TrustedOwner((SecurityIdentifier)rule.IdentityReference));
   if(!owningTrusted||writableByUnknown)
    throw new IOException("Wählen Sie einen Programmordner, der nur von Administratoren geändert werden kann, z. B. „Programme\\YMPDF“.");
   creating=false;
  }
  return folder;
 }
 /// <summary>
 /// Validates first, then leaves an existing directory and its already checked ACL untouched; only
 /// a new directory gets the ACL built below.
 /// </summary>
 static string CreateProtectedDirectory(string directory){
  directory=ValidateTarget(directory);
  if(Directory.Exists(directory))return directory;
  var administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
  var localSystem=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
  var users=new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null);
  var acl=new DirectorySecurity();
  acl.SetOwner(administrators);
  // Protection blocks inheritance from the parent and drops inherited rules, so only the three
  // rules added below apply.
  acl.SetAccessRuleProtection(true,false);
  var inherit=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
  acl.AddAccessRule(new FileSystemAccessRule(administrators,FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow));
  acl.AddAccessRule(new FileSystemAccessRule(localSystem,FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow));
  // Users may read and run the files but not change them; all three rules are inherited by
  // subfolders and files.
  acl.AddAccessRule(new FileSystemAccessRule(users,FileSystemRights.ReadAndExecute,inherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.CreateDirectory(directory,acl);
  return directory;
 }
 /// <summary>
 /// Obtains a shell window through the COM object with the fixed CLSID and starts YMPDF.exe through
 /// that window's Application object, with folder as the working directory; throws when no window
 /// is returned.
 /// </summary>
 internal static void LaunchForDesktopUser(string folder){
  var shellType=Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"),true);
  dynamic shell=Activator.CreateInstance(shellType);
  object empty=0,hwnd=null;
  int window;
  var explorer=shell.FindWindowSW(ref empty,ref hwnd,8,out window,1);
  if(explorer==null)throw new InvalidOperationException("Windows-Explorer ist nicht verfügbar.");
  dynamic application=explorer.Document.Application;
  application.ShellExecute(Path.Combine(folder,"YMPDF.exe"),"",folder,"open",1);
 }
 internal static bool ExistingIsNewer(){
  using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){
   Version existing;
   return key!=null&&Version.TryParse(key.GetValue("DisplayVersion") as string,out existing)&&
    existing>new Version(Build);
  }
 }
 /// <summary>
 /// Maps a relative name from the zip or the inventory into root. It rejects empty segments, as in
 /// a//b or a trailing slash, drive or stream colons, invalid characters, and segments ending in a
 /// dot or space, which Windows would trim so that they alias another name.
 /// </summary>
 static string OwnedPath(string root,string relative){
  if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Contains(":")||
   relative.Split('/','\\').Any(segment=>segment.Length==0||
   segment.EndsWith(".")||segment.EndsWith(" ")||
   segment.IndexOfAny(Path.GetInvalidFileNameChars())>=0))
   throw new InvalidDataException("Ungültiger Dateiname im Installationspaket.");
  // A .. segment already ends with a dot; the prefix check with a trailing separator also rejects
  // root itself and siblings such as rootX.
  var path=Path.GetFullPath(Path.Combine(root,relative));
  if(!path.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ungültiger Installationspfad.");
  return path;
 }
 /// <summary>
 /// Only existing directories are checked; junctions and symbolic links are refused so that writes
 /// and deletions stay inside the real folder.
 /// </summary>
 static void CheckDirectory(string directory){
  if(Directory.Exists(directory)&&(File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Der Programmordner verweist auf einen anderen Speicherort.");
 }
 /// <summary>
 /// Deletes the directory only when it has no entries at all, so any file not placed there by setup
 /// keeps it.
 /// </summary>
 static void RemoveEmpty(string folder){
  CheckDirectory(folder);
  if(Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);
 }

 /// <summary>
 /// Counts the trailing parts of root that do not exist yet, stopping before the drive root; for
 /// C:\Apps\YMPDF with C:\Apps missing it returns 2.
 /// </summary>
 internal static int MissingDirectories(string root){
  int count=0;
  for(var directory=new DirectoryInfo(root);directory.Parent!=null&&!directory.Exists;directory=directory.Parent)count++;
  return count;
 }
 /// <summary>
 /// Best effort: climbs at most count levels from root deleting empty directories, and stops at the
 /// first one that remains, since its parents cannot be empty then; IO and access errors end the
 /// walk silently.
 /// </summary>
 internal static void RemoveCreatedDirectories(string root,int count){
  try{
   for(var directory=new DirectoryInfo(root);count>0&&directory.Parent!=null;directory=directory.Parent,count--){
    RemoveEmpty(directory.FullName);
    if(Directory.Exists(directory.FullName))break;
   }
  }catch(IOException){
  }catch(UnauthorizedAccessException){
  }
 }
 /// <summary>
 /// Reads the stored count; without an integer value, the default root counts as one created
 /// directory and any other root as none.
 /// </summary>
 static int RegisteredDirectoryCount(string root){
  using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){
   object value=key==null?null:key.GetValue(CreatedCount);
   if(value is int)return (int)value;
   return string.Equals(root,Target,StringComparison.OrdinalIgnoreCase)?1:0;
  }
 }

 /// <summary>
 /// YMPDF.exe wins unless only IXTEREL.exe exists; when neither exists, the YMPDF.exe path is
 /// returned.
 /// </summary>
 static string ProgramPath(string folder){
  string legacy=Path.Combine(folder,"IXTEREL.exe"),preferred=Path.Combine(folder,"YMPDF.exe");
  return File.Exists(preferred)||!File.Exists(legacy)?preferred:legacy;
 }
 /// <summary>
 /// A link with the legacy name in the same folder as path; Install removes it when it points at
 /// the old program.
 /// </summary>
 static string LegacyLink(string path){return Path.Combine(Path.GetDirectoryName(path),"IXTEREL 6.lnk");}
 /// <summary>
 /// SHA-256 digests in FileDigest's uppercase hex form; RemoveLegacyWorkers deletes only worker
 /// files whose digest is in this set.
 /// </summary>
 static readonly HashSet<string> LegacyWorkerHashes=new HashSet<string>(StringComparer.Ordinal){
  "CFB5717D146CB53A0A4A63E8057719A0DC860D407D9B84B88F35A69AC59F5F30",
  "E481132DC4E2D939BE4B066B3F18DFE4388F6F917F7D50C1547A3D75C38BA7A5",
  "1DEC880CA1434FE998D1CC221A05C5BAD70C8041FBC2AC0E38D600ADC2E34AC1",
  "10379A8A8A613E5F69D465649DBC0E344B824AC2F41EC9F4539A7D9752A966D9"};
 /// <summary>
 /// An exclusive read-write open of the program file fails with IOException while the program runs
 /// or has it open, which becomes a request to close YMPDF. A null folder or a missing program file
 /// passes.
 /// </summary>
 internal static void RequireClosed(string folder){
  if(folder==null)return;
  CheckDirectory(folder);
  var runtime=ProgramPath(folder);if(!File.Exists(runtime))return;
  try{using(File.Open(runtime,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
  catch(IOException){throw new IOException("Bitte schließen Sie YMPDF und starten Sie den Vorgang erneut.");}
  catch(UnauthorizedAccessException){throw new IOException("Kein Zugriff auf die Programmdatei. Schließen Sie YMPDF und prüfen Sie die Zugriffsrechte.");}
 }
 internal static void RemovePayload(string folder){
  // Called only for its check: it throws for a folder whose name is not a recognized version
  // folder.
  InstallationRoot(folder);
  CheckDirectory(folder);
  var inventory=Path.Combine(folder,Inventory);
  // The other inventory name is used only where IXTEREL.exe is present; with no inventory at all
  // nothing is deleted.
  if(!File.Exists(inventory)&&File.Exists(Path.Combine(folder,"IXTEREL.exe")))
   inventory=Path.Combine(folder,".ixterel-files");
  if(!File.Exists(inventory))return;
  if((File.GetAttributes(inventory)&FileAttributes.ReparsePoint)!=0)throw new IOException("Die Dateiliste des Programms verweist auf einen anderen Speicherort.");
  var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Every listed name is resolved and validated before anything is deleted, so one bad line aborts
  // with the folder intact.
  var files=File.ReadAllLines(inventory).Select(relative=>OwnedPath(folder,relative)).ToArray();
  // The list must name a program file; otherwise the folder is not treated as an installation.
  if(!files.Contains(Path.Combine(folder,"YMPDF.exe"),StringComparer.OrdinalIgnoreCase)&&!files.Contains(Path.Combine(folder,"IXTEREL.exe"),StringComparer.OrdinalIgnoreCase))
   throw new InvalidDataException("Die Dateiliste des Programms ist unvollständig.");
  RequireClosed(folder);
  // Collects each file's parent directories up to the folder and checks them for reparse points
  // before the first deletion; a parent already in the set means its ancestors are there too,
  // hence the break.
  foreach(var file in files)
   for(string directory=Path.GetDirectoryName(file);!string.Equals(directory,folder,StringComparison.OrdinalIgnoreCase);directory=Path.GetDirectoryName(directory)){
    if(!directories.Add(directory))break;
    CheckDirectory(directory);
   }
  // Longest paths first removes children before their parents, because a child path is always
  // longer than its parent.
  foreach(var file in files)File.Delete(file);
  foreach(var directory in directories.OrderByDescending(x=>x.Length))RemoveEmpty(directory);
  // The uninstaller copy is never in the inventory, so during Remove the version folder survives
  // this step and is left for the cleanup worker.
  File.Delete(inventory);RemoveEmpty(folder);
 }
 internal static string Unpack(Stream payload,string root,Action<int> progress){
  // Counts missing ancestors before anything is created, so a failure can remove exactly those.
  CheckDirectory(root);int created=MissingDirectories(root);
  // The version folder is named from the first three parts of Build, Programm 6.0.16; if a folder
  // or file already has that name, Programm 6.0.16 (2), (3) and so on are tried, so an existing
  // installation is never overwritten.
  var basePath=Path.Combine(root,"Programm "+new Version(Build).ToString(3));
  var folder=basePath;int copy=2;
  while(Directory.Exists(folder)||File.Exists(folder)){folder=basePath+" ("+copy+")";copy++;}
  try{
   Directory.CreateDirectory(folder);
   using(var zip=new ZipArchive(payload,ZipArchiveMode.Read)){
    // Entries with an empty Name are directory entries and are skipped; their folders are created
    // from the file paths.
    var entries=zip.Entries.Where(x=>!string.IsNullOrEmpty(x.Name)).ToArray();
    var writes=entries.ToDictionary(entry=>entry,entry=>OwnedPath(folder,entry.FullName));
    // Length limits are checked for every target before the first write; the catch turns
    // PathTooLongException into a message asking for a shorter folder.
    if(writes.Values.Any(path=>path.Length>=260||Path.GetDirectoryName(path).Length>=248))
     throw new PathTooLongException();
    // Case-insensitive duplicates would make CreateNew fail half-way, and the inventory name is
    // reserved, so both reject the package up front.
    if(writes.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=entries.Length||writes.Values.Contains(Path.Combine(folder,Inventory),StringComparer.OrdinalIgnoreCase))throw new InvalidDataException("Ungültiges Installationspaket.");
    // Progress is scaled to 0..96 over uncompressed bytes, leaving 100 to Install; with a total of
    // 1,000,000 and 500,000 done it reports 48. An empty package reports nothing.
    long total=entries.Sum(x=>x.Length),done=0;
    var buffer=new byte[1<<18];var installed=new List<string>();
    foreach(var entry in entries){
     var target=writes[entry];
     Directory.CreateDirectory(Path.GetDirectoryName(target));
     using(var source=entry.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){int n;while((n=source.Read(buffer,0,buffer.Length))!=0){output.Write(buffer,0,n);done+=n;if(total>0)progress((int)(96*done/total));}}
     // Stores the zip-relative name, which RemovePayload later passes through OwnedPath again.
     installed.Add(entry.FullName);
    }
    // The program file is mandatory, and the inventory is written only after every entry has been
    // extracted.
    if(!File.Exists(Path.Combine(folder,"YMPDF.exe")))throw new InvalidDataException("Die Programmdatei fehlt.");
    File.WriteAllLines(Path.Combine(folder,Inventory),installed);
   }
   return folder;
  }catch(Exception error){
   // Any failure deletes the whole new version folder, then the missing ancestors counted on
   // entry, and rethrows.
   if(Directory.Exists(folder))Directory.Delete(folder,true);
   RemoveCreatedDirectories(root,created);
   if(error is PathTooLongException)throw new IOException("Der gewählte Pfad ist zu lang. Wählen Sie bitte einen kürzeren Programmordner.",error);
   throw;
  }
 }
 /// <summary>
 /// Creates or overwrites the .lnk at path through WScript.Shell, pointing at ProgramPath(folder)
 /// with folder as the working directory; both COM objects are released even when Save throws.
 /// </summary>
 static void SetShortcut(string path,string folder){
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));
  dynamic link=null;
  try{
   link=shell.CreateShortcut(path);
   link.TargetPath=ProgramPath(folder);
   link.WorkingDirectory=folder;
   link.Description="YMPDF – Dokumente und Lohnunterlagen";
   link.Save();
  }finally{
   if(link!=null)Marshal.FinalReleaseComObject(link);
   Marshal.FinalReleaseComObject(shell);
  }
 }
 /// <summary>
 /// Writes all registration values; if one fails, the earlier values are restored, values that did
 /// not exist before are deleted, and the error is rethrown. UninstallString is stored quoted, the
 /// form RequireRegisteredUninstaller compares against.
 /// </summary>
 static void Register(string folder,string uninstaller,bool startMenu,bool desktop,int createdDirectories){
  using(var product=Registry.LocalMachine.CreateSubKey(RegistryPath)){
   var values=new Dictionary<string,object>{{"Publisher","PelroVia"},{"DisplayName","YMPDF"},{"DisplayVersion",Build},{"InstallLocation",folder},{"DisplayIcon",Path.Combine(folder,"YMPDF.exe")+",0"},{"UninstallString","\""+uninstaller+"\""},{"NoModify",1},{"NoRepair",1},{"StartMenuShortcut",startMenu?1:0},{"DesktopShortcut",desktop?1:0},{CreatedCount,createdDirectories}};
   var previous=values.Keys.ToDictionary(name=>name,name=>product.GetValue(name));
   try{foreach(var item in values)product.SetValue(item.Key,item.Value);}
   catch{
    foreach(var item in previous)if(item.Value==null)product.DeleteValue(item.Key,false);else product.SetValue(item.Key,item.Value);
    throw;
   }
  }
 }
 /// <summary>
 /// True only for an existing .lnk that is not a reparse point and whose target equals the program
 /// path in folder; a null folder means there is no installation that could own a shortcut.
 /// </summary>
 static bool IsProgramShortcut(string path,string folder){
  if(folder==null||!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;
  dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));
  dynamic link=null;
  try{link=shell.CreateShortcut(path);return string.Equals((string)link.TargetPath,ProgramPath(folder),StringComparison.OrdinalIgnoreCase);}
  finally{if(link!=null)Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);}
 }
 /// <summary>
 /// Decides the created-directory count to store for the new root; the same root keeps the larger
 /// count, and a root nested in the old one or the other way round is refused.
 /// </summary>
 internal static int DirectoryCountForUpdate(string target,int missing,string oldRoot,int oldCount){
  if(string.Equals(target,oldRoot,StringComparison.OrdinalIgnoreCase))
   return Math.Max(oldCount,missing);
  if(oldRoot!=null&&(target.StartsWith(oldRoot+"\\",StringComparison.OrdinalIgnoreCase)||
   oldRoot.StartsWith(target+"\\",StringComparison.OrdinalIgnoreCase)))
   throw new IOException("Wählen Sie den bisherigen Programmordner oder einen separaten neuen Ordner.");
  // If the nearest existing ancestor of the new root is one of the directories the old install
  // created, those count too. Example: old C:\A\B\YMPDF with count 3 and new C:\A\C\YMPDF with
  // missing 2; current ends at C:\A, which matches at i=2, giving 2+3-2=3.
  if(oldCount>1){
   var current=new DirectoryInfo(target);
   int created;
   // Climbs missing levels, which leaves current on the nearest existing ancestor.
   for(created=0;created<missing&&current.Parent!=null;current=current.Parent,created++){}
   var prior=new DirectoryInfo(oldRoot);
   for(int i=1;i<oldCount&&prior.Parent!=null;i++){
    prior=prior.Parent;
    if(string.Equals(prior.FullName,current.FullName,StringComparison.OrdinalIgnoreCase))
     return missing+oldCount-i;
   }
  }
  return missing;
 }
 internal static string Install(string target,bool startMenu,bool desktop,Action<int> progress){
  // Downgrades are refused before anything else happens.
  if(ExistingIsNewer())throw new InvalidOperationException("Auf diesem Computer ist bereits eine neuere Version installiert.");
  target=ValidateTarget(target);
  string old=null,oldUninstall=null;
  using(RegistryKey key=Registry.LocalMachine.OpenSubKey(RegistryPath)){old=key==null?null:key.GetValue("InstallLocation") as string;oldUninstall=key==null?null:key.GetValue("UninstallString") as string;}
  // The old root is validated like the new target, so an invalid registered location makes Install
  // throw before any change.
  var oldRoot=old==null?null:ValidateTarget(InstallationRoot(old));
  int oldDirectories=oldRoot==null?0:RegisteredDirectoryCount(oldRoot);
  int missingTargetDirectories=MissingDirectories(target);
  int newDirectories=DirectoryCountForUpdate(target,missingTargetDirectories,oldRoot,oldDirectories);
  // The old program must be closed before any shortcut or file changes.
  RequireClosed(old);
  // Maps each shortcut path to whether it should exist afterwards; legacy-named links pointing at
  // the old program are added with false so that they get deleted.
  var changedShortcuts=new Dictionary<string,bool>{{StartMenuShortcut,startMenu},{DesktopShortcut,desktop}};
  foreach(var shortcut in new[]{StartMenuShortcut,DesktopShortcut}){
   var legacyShortcut=LegacyLink(shortcut);
   if(IsProgramShortcut(legacyShortcut,old))changedShortcuts.Add(legacyShortcut,false);
  }
  // previousShortcuts holds the paths that point at the old program and may be changed; any other
  // file at a wanted path stops Install before any change.
  var previousShortcuts=new HashSet<string>();
  foreach(var item in changedShortcuts){
   if(IsProgramShortcut(item.Key,old))previousShortcuts.Add(item.Key);
   else if(item.Value&&File.Exists(item.Key))throw new IOException("Eine andere Verknüpfung namens „YMPDF“ ist bereits vorhanden. Wählen Sie diese Verknüpfungsoption ab oder benennen Sie die vorhandene Verknüpfung um.");
  }
  var program=Assembly.GetExecutingAssembly();string folder=null,selfTarget=null;var changed=new List<string>();
  try{
   CreateProtectedDirectory(target);
   using(var payload=program.GetManifestResourceStream("Payload.zip")) folder=Unpack(payload,target,progress);
   selfTarget=Path.Combine(folder,Uninstaller);
   // CreateNew fails if the payload already holds a file of this name.
   using(var resource=program.GetManifestResourceStream(Uninstaller))using(var output=new FileStream(selfTarget,FileMode.CreateNew)) resource.CopyTo(output);
   foreach(var item in changedShortcuts){
    // Only wanted shortcuts and old-program shortcuts are touched; each is recorded in changed
    // before it is written or deleted, so the rollback knows it.
    if(item.Value||previousShortcuts.Contains(item.Key)){changed.Add(item.Key);if(item.Value)SetShortcut(item.Key,folder);else File.Delete(item.Key);}
   }
   // Registration comes last, so a failure before it leaves the old registration unchanged.
   Register(folder,selfTarget,startMenu,desktop,newDirectories);
  }catch{
   // Rollback points old-program shortcuts back at the old folder and deletes new shortcuts that
   // point at the new folder, then removes the uninstaller copy, the new payload and the
   // directories this call found missing.
   try{foreach(var path in changed)if(previousShortcuts.Contains(path))SetShortcut(path,old);else if(IsProgramShortcut(path,folder))File.Delete(path);}
   finally{if(folder!=null){File.Delete(selfTarget);RemovePayload(folder);}RemoveCreatedDirectories(target,missingTargetDirectories);}
   throw;
  }
  // After success the old uninstaller is deleted only if it has a managed name and sits in the old
  // version folder or the old root; errors are ignored.
  if(oldUninstall!=null){
   var oldSelf=oldUninstall.Trim('"');
   if(old!=null&&IsManagedUninstaller(oldSelf,Path.GetDirectoryName(old))&&
    (string.Equals(Path.GetDirectoryName(oldSelf),oldRoot,StringComparison.OrdinalIgnoreCase)||
     string.Equals(Path.GetDirectoryName(oldSelf),old,StringComparison.OrdinalIgnoreCase))){
    try{File.Delete(oldSelf);}
    catch(IOException){}
    catch(UnauthorizedAccessException){}
   }
  }
  // Removing the old payload is best effort; its created ancestors are removed only when the root
  // changed, because an unchanged root now belongs to the new install.
  if(old!=null){
   try{RemovePayload(old);}
   catch(IOException){}
   catch(UnauthorizedAccessException){}
   if(!string.Equals(target,oldRoot,StringComparison.OrdinalIgnoreCase))
    RemoveCreatedDirectories(oldRoot,oldDirectories);
  }
  progress(100);return folder;
 }
 /// <summary>
 /// Accepts two layouts: the uninstaller name in a Programm x.y.z or Programm x.y.z (n) folder
 /// directly under root, such as root\Programm 6.0.16\YMPDF-Uninstall.exe, or a name with 32 hex
 /// digits directly in root. The version-folder pattern is case-sensitive; the root pattern is not.
 /// </summary>
 internal static bool IsManagedUninstaller(string path,string root){
  if(string.Equals(Path.GetFileName(path),Uninstaller,StringComparison.OrdinalIgnoreCase)||
   string.Equals(Path.GetFileName(path),"IXTEREL-Uninstall.exe",StringComparison.OrdinalIgnoreCase)){
   var versionFolder=Path.GetDirectoryName(path);
   return string.Equals(Path.GetDirectoryName(versionFolder),root,StringComparison.OrdinalIgnoreCase)&&
    Regex.IsMatch(Path.GetFileName(versionFolder),@"^Programm [0-9]+\.[0-9]+\.[0-9]+(?: \([0-9]+\))?\z");
  }
  return string.Equals(Path.GetDirectoryName(path),root,StringComparison.OrdinalIgnoreCase)&&
   Regex.IsMatch(Path.GetFileName(path),@"^YM(?:PD|DP)F-Uninstall-[0-9a-f]{32}\.exe\z",RegexOptions.IgnoreCase);
 }
 /// <summary>
 /// The Program Files folder itself; StartCleanup and CompleteCleanup validate it like an install
 /// root before using it.
 /// </summary>
 internal static string CleanupRoot{
  get{
   return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
  }
 }
 /// <summary>
 /// Copies the running uninstaller to a random worker name; the Guid format N gives 32 lowercase
 /// hex digits, which matches IsWorker. The worker receives this process's id and its start time in
 /// UTC ticks, so a later process reusing the id is not mistaken for it, plus the quoted
 /// uninstaller path. A failed start deletes the copy and rethrows.
 /// </summary>
 static void StartCleanup(string self){
  var root=ValidateTarget(CleanupRoot);
  var cleanup=Path.Combine(root,CleanupPrefix+Guid.NewGuid().ToString("N")+".exe");
  try{
   File.Copy(self,cleanup);
   using(var parent=Process.GetCurrentProcess())
   using(var helper=Process.Start(new ProcessStartInfo(cleanup){
    Arguments="--cleanup "+parent.Id.ToString(CultureInfo.InvariantCulture)+" "+
     parent.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture)+" \""+self+"\"",
    WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true}))
    if(helper==null)throw new IOException("Die Abschlussbereinigung konnte nicht gestartet werden.");
  }catch{
   File.Delete(cleanup);throw;
  }
 }
 /// <summary>
 /// Passes only when path has a managed name under root and the registered UninstallString is
 /// exactly the quoted path, ignoring case.
 /// </summary>
 static void RequireRegisteredUninstaller(string path,string root){
  using(var key=Registry.LocalMachine.OpenSubKey(RegistryPath)){
   if(key==null||!IsManagedUninstaller(path,root)||
    !string.Equals(key.GetValue("UninstallString") as string,"\""+path+"\"",StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("Öffnen Sie die aktuelle Deinstallation über die Windows-Einstellungen.");
  }
 }
 /// <summary>
 /// Up to 20 attempts with 150 ms pauses, about 2.85 s in all, because a process that has just
 /// exited can keep its image locked briefly; the last attempt's error is rethrown.
 /// </summary>
 internal static void DeleteReleasedExecutable(string file){
  for(int attempt=0;;attempt++){
   try{File.Delete(file);break;}
   catch(IOException){if(attempt==19)throw;}
   catch(UnauthorizedAccessException){if(attempt==19)throw;}
   Thread.Sleep(150);
  }
 }
 /// <summary>
 /// True only for a file directly in directory with a lowercase 32-hex worker name that is neither
 /// a directory nor a reparse point; GetAttributes throws for a missing file.
 /// </summary>
 static bool IsWorker(string directory,string path){
  return string.Equals(Path.GetDirectoryName(path),directory,StringComparison.OrdinalIgnoreCase)&&
   Regex.IsMatch(Path.GetFileName(path),@"^YMPDF-cleanup-[0-9a-f]{32}\.exe\z")&&
   (File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))==0;
 }
 /// <summary>
 /// Uppercase hex without separators, the same form as LegacyWorkerHashes and as the digest the
 /// PowerShell script compares.
 /// </summary>
 static string FileDigest(string path){
  using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())
   return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
 }
 /// <summary>
 /// Best effort: only worker files whose digest is listed are deleted, and errors on the folder or
 /// on a single file are ignored.
 /// </summary>
 internal static void RemoveLegacyWorkers(string directory){
  try{foreach(var path in Directory.GetFiles(directory,"YMPDF-cleanup-*.exe",SearchOption.TopDirectoryOnly)){
   try{if(IsWorker(directory,path)&&LegacyWorkerHashes.Contains(FileDigest(path)))File.Delete(path);}
   catch(IOException){}catch(UnauthorizedAccessException){}
  }}catch(IOException){}catch(UnauthorizedAccessException){}
 }
 /// <summary>
 /// Starts PowerShell from the system directory to delete the worker file after this process exits;
 /// all values go in through environment variables, so none is pasted into the script text.
 /// </summary>
 internal static Process DeleteWorkerAfterExit(string directory,string path){
  if(!IsWorker(directory,path))throw new InvalidDataException("Ungültige Bereinigungsdatei.");
  // The script rechecks the name (exit 2), waits up to 60 s for the process matching both id and
  // start time (exit 3 on timeout; a vanished process is fine), then tries up to 40 times 250 ms
  // apart: exit 0 once the file is gone or deleted, 4 for a reparse point, 5 when its digest
  // differs, 6 when every try failed.
  var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe")){
   Arguments=@"-NoLogo -NoProfile -NonInteractive -Command """+"\r\n"+
    @"$ErrorActionPreference = 'Stop'"+"\r\n"+
    @"$file = $env:YMPDF_WORKER_PATH"+"\r\n"+
    @"if ([IO.Path]::GetFileName($file) -cnotmatch '^YMPDF-cleanup-[0-9a-f]{32}\.exe\z') { exit 2 }"+"\r\n"+
    @"try {"+"\r\n"+
    @"    $worker = [Diagnostics.Process]::GetProcessById([int]$env:YMPDF_WORKER_PID)"+"\r\n"+
    @"    if ($worker.StartTime.ToUniversalTime().Ticks -eq [long]$env:YMPDF_WORKER_STARTED) {"+"\r\n"+
    @"        if (!$worker.WaitForExit(60000)) { exit 3 }"+"\r\n"+
    @"    }"+"\r\n"+
    @"} catch [ArgumentException] {} catch [InvalidOperationException] {}"+"\r\n"+
    @"for ($attempt=0; $attempt -lt 40; $attempt++) {"+"\r\n"+
    @"    if (![IO.File]::Exists($file)) { exit 0 }"+"\r\n"+
    @"    try {"+"\r\n"+
    @"        if ([IO.File]::GetAttributes($file) -band [IO.FileAttributes]::ReparsePoint) { exit 4 }"+"\r\n"+
    @"        $sha = [Security.Cryptography.SHA256]::Create()"+"\r\n"+
    @"        try { $digest = [BitConverter]::ToString($sha.ComputeHash([IO.File]::ReadAllBytes($file))).Replace('-','') }"+"\r\n"+
    @"        finally { $sha.Dispose() }"+"\r\n"+
    @"        if ($digest -cne $env:YMPDF_WORKER_HASH) { exit 5 }"+"\r\n"+
    @"        [IO.File]::Delete($file)"+"\r\n"+
    @"        exit 0"+"\r\n"+
    @"    } catch [IO.IOException] {} catch [UnauthorizedAccessException] {}"+"\r\n"+
    @"    [Threading.Thread]::Sleep(250)"+"\r\n"+
    @"}"+"\r\n"+
    @"exit 6""",
   WorkingDirectory=Environment.SystemDirectory,UseShellExecute=false,CreateNoWindow=true,
   WindowStyle=ProcessWindowStyle.Hidden
  };
  start.EnvironmentVariables["YMPDF_WORKER_PATH"]=path;
  // The digest is taken now, while the file is this running worker, so a file replaced later is
  // left alone.
  start.EnvironmentVariables["YMPDF_WORKER_HASH"]=FileDigest(path);
  using(Process parent=Process.GetCurrentProcess()){
   start.EnvironmentVariables["YMPDF_WORKER_PID"]=parent.Id.ToString(CultureInfo.InvariantCulture);
   start.EnvironmentVariables["YMPDF_WORKER_STARTED"]=parent.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
  }
  // May return null; the caller decides whether that is fatal.
  return Process.Start(start);
 }
 /// <summary>
 /// First opens the file and calls SetFileInformationByHandle with fixed values, accepting that
 /// only when the file then no longer exists. Otherwise it falls back to MoveFileEx and the
 /// PowerShell helper.
 /// </summary>
 static void ScheduleWorkerCleanup(string path){
  uint deleteFlags=3;bool marked;
  // The delete takes effect when the handle closes, so the file is looked for only after that.
  using(var handle=CreateFile(path,0x00010000,7,IntPtr.Zero,3,0,IntPtr.Zero))
   marked=!handle.IsInvalid&&SetFileInformationByHandle(handle,21,ref deleteFlags,4);
  if(marked&&!File.Exists(path))return;
  // MoveFileEx with a null target and PendingDelete queues a later delete; its result decides
  // whether failures to start the helper are rethrown or tolerated.
  bool markedForReboot=MoveFileEx(path,null,PendingDelete);
  try{
   using(var cleaner=DeleteWorkerAfterExit(CleanupRoot,path))if(cleaner==null&&!markedForReboot)throw new IOException("Die Abschlussbereinigung konnte nicht gestartet werden.");
  }catch(Win32Exception){if(!markedForReboot)throw;
  }catch(IOException){if(!markedForReboot)throw;
  }catch(UnauthorizedAccessException){if(!markedForReboot)throw;
  }
 }
 /// <summary>
 /// Must run from a worker copy in the cleanup root; the worker schedules its own deletion in
 /// finally, whether FinishRemoval succeeds or throws.
 /// </summary>
 internal static void CompleteCleanup(int parentId,long parentStarted,string original){
  var self=Assembly.GetExecutingAssembly().Location;
  var root=ValidateTarget(CleanupRoot);
  if(!IsWorker(root,self))throw new InvalidOperationException("Ungültiges Bereinigungsprogramm.");
  try{FinishRemoval(parentId,parentStarted,original);}
  finally{ScheduleWorkerCleanup(self);}
 }
 static void FinishRemoval(int parentId,long parentStarted,string original){
  // Waits up to 30 s for the uninstaller, but only if its id and start time still match; a missing
  // or unreadable process is treated as exited.
  try{
   using(var parent=Process.GetProcessById(parentId)){
    if(parent.StartTime.ToUniversalTime().Ticks==parentStarted&&!parent.WaitForExit(30000))throw new IOException("Die Deinstallation wurde noch nicht geschlossen.");
   }
  }catch(ArgumentException){}catch(InvalidOperationException){}catch(Win32Exception){}
  // Holding the installer mutex keeps the final deletion apart from any other holder; an abandoned
  // mutex counts as acquired.
  using(var mutex=new Mutex(false,InstallerMutex)){bool owned;
   try{owned=mutex.WaitOne(30000);}catch(AbandonedMutexException){owned=true;}
   if(!owned)throw new IOException("Die Abschlussbereinigung wartet auf ein anderes Setup.");
   try{
    // Nothing registered means nothing is left to finish.
    var folder=RegisteredLocation();if(folder==null)return;
    var installRoot=ValidateTarget(InstallationRoot(folder));
    // Read before the key is deleted, because the count lives in that key.
    int createdDirectories=RegisteredDirectoryCount(installRoot);
    // Stops if the registered uninstaller is no longer the one that started this cleanup, such as
    // after a new install in between.
    RequireRegisteredUninstaller(original,installRoot);
    // The uninstaller, and then its folder if empty, go before the registration, so a failure up
    // to here leaves the uninstall entry in place.
    DeleteReleasedExecutable(original);
    if(string.Equals(Path.GetDirectoryName(original),folder,StringComparison.OrdinalIgnoreCase))RemoveEmpty(folder);
    Registry.LocalMachine.DeleteSubKeyTree(RegistryPath,false);
    // Finally removes the directories from the install root upward that setup created, as far as
    // they are empty.
    RemoveCreatedDirectories(installRoot,createdDirectories);
   }finally{mutex.ReleaseMutex();}
  }
 }
 /// <summary>
 /// Runs in the uninstaller: returns when nothing is registered, refuses unless this executable is
 /// the registered uninstaller, then deletes the payload and only the shortcuts pointing at this
 /// install. The uninstaller, its folder and the registration remain for the worker started last.
 /// </summary>
 internal static void Remove(){
  var folder=RegisteredLocation();if(folder==null)return;
  var installRoot=ValidateTarget(InstallationRoot(folder));
  var program=Assembly.GetExecutingAssembly().Location;
  RequireRegisteredUninstaller(program,installRoot);
  RemovePayload(folder);
  foreach(var shortcut in new[]{StartMenuShortcut,DesktopShortcut})if(IsProgramShortcut(shortcut,folder))File.Delete(shortcut);
  StartCleanup(program);
 }
}
