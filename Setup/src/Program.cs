/*
 * Entry point of the setup program. By default it opens the setup wizard; with --preview it opens
 * the wizard in preview mode, which installs nothing. The registered uninstaller (this program
 * copied as YMPDF-Uninstall.exe) removes the installation, and the command line that StartCleanup
 * writes, --cleanup <pid> <ticks> "<path>", runs the hidden cleanup worker. Setup and removal run
 * under the installer mutex, which FinishRemoval takes as well.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Program {
 internal const string PreviewSwitch="--preview";

 [STAThread]
 internal static int Main(string[] args){
  if(args.Length==4&&args[0]=="--cleanup"){
   // The worker has no window; a failure only sets the exit code.
   try{
    SetupEngine.RemoveLegacyWorkers(SetupEngine.CleanupRoot);
    SetupEngine.CompleteCleanup(int.Parse(args[1],CultureInfo.InvariantCulture),long.Parse(args[2],CultureInfo.InvariantCulture),args[3]);
    return 0;
   }catch(Exception){return 1;}
  }
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  bool preview=Array.IndexOf(args,PreviewSwitch)>=0;
  if(preview){Application.Run(new StudioWindow(true));return 0;}
  using(var mutex=new Mutex(false,SetupEngine.InstallerMutex)){
   bool owned;
   try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
   if(!owned){StudioNotice.Display(null,"Installation","Ein anderes Setup läuft bereits. Warten Sie, bis es beendet ist.",false);return 1;}
   try{
    if(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location).IndexOf("-Uninstall",StringComparison.OrdinalIgnoreCase)<0){Application.Run(new StudioWindow(false));return 0;}
    try{SetupEngine.Remove();}
    catch(Exception ex){StudioNotice.Display(null,"Deinstallation",ex.Message,true);return 1;}
    StudioNotice.Display(null,"Deinstallation","YMPDF wurde entfernt.",false);
    return 0;
   }finally{mutex.ReleaseMutex();}
  }
 }
}
