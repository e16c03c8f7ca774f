/*
 * Runs the window's command flows: each sends a named command through Call, then acts on the
 * returned dictionary by reading flags such as "available", "started" or "opened". The flows cover
 * accepting, resetting the profile, online and file updates, export, list recovery and support
 * mail. The nested classes keep an owner reference to the window plus the inputs their flow needs.
 * Their Start, Open, Save or Install methods reach back into the window's Call, Confirm, Warn and
 * status text. Both update paths check first, then confirm and save, then install, and the window
 * is scheduled to close only when the result is flagged "started".
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes;

namespace Ixterel.App {
    partial class Studio : Window {
        async Task Accept(){
            // Enter runs only after the "accept" call has completed.
            await Call("accept");
            await Enter();
        }
        /// <summary>
        /// Sends the reset with confirmed set to true, then stops autosave and clears the dirty
        /// flag before scheduling the close.
        /// </summary>
        async Task ResetProfile(){await Call("reset-profile",new { confirmed=true });autosave.Stop();dirty=false;ScheduleClose();}
        /// <summary>
        /// Sends every employee's period, and the returned directory becomes the default location
        /// shown in the export options.
        /// </summary>
        async Task ChooseExportLocation(){Dictionary<string,object> location=await Call("export-location",new { periods=employees.Select(person=>Data.S(person,"period")).ToArray() });ShowExportOptions(Data.S(location,"directory"));}

        /// <summary>
        /// Up to three confirmations before an export, for drafts, scans and password notes, are
        /// asked in order; declining any returns false, and the export stops before processing.
        /// </summary>
        bool ConfirmExport(bool hasScans,bool notes){
            if(employees.Any(person=>Data.Yes(person,"needsDraftReview"))&&!Confirm("Mindestens eine Seite ist als Entwurf oder vorläufig gekennzeichnet. Haben Sie die Dokumente geprüft?","Vorläufige Dokumente","Geprüft, exportieren")) return false;
            if(hasScans&&!Confirm("Bei gescannten Seiten kann die Texterkennung Fehler machen. Haben Sie Namen, Seiten und Empfänger geprüft?","Gescannte Seiten prüfen","Geprüft, exportieren")) return false;
            return !notes||Confirm("Jede Textdatei enthält das Passwort im Klartext neben der PDF. Geben Sie diese Ordner nicht weiter.","Passwörter im Klartext","Trotzdem speichern");
        }

        sealed class RecoveryList {
            public string[] files;
            public string folder;
            public Studio owner;
            /// <summary>
            /// Only the first entry of files is sent; Done receives the message together with the
            /// call result.
            /// </summary>
            public async Task Save(){owner.Done("Excel-Datei gespeichert",await owner.Call("recover-list",new { path=files[0], folder }));}
        }

        sealed class SupportRequest {
            public Studio owner;
            public string subject;
            public void Open(){owner.Run(Send,false);}
            public async Task Send(){
                // The window handle is sent as a 64-bit integer; a result without "opened" falls
                // back to a warning.
                Dictionary<string,object> result=await owner.Call("support",new { subject, hwnd=new WindowInteropHelper(owner).Handle.ToInt64() });
                if(!Data.Yes(result,"opened")) owner.Warn("Bitte kopieren Sie die Adresse in Ihr E-Mail-Programm.");
            }
        }

        sealed class FileUpdate {
            public string[] files;
            public Studio owner;
            public async Task Install(){
                // The first "update" call carries only the path; the second adds the build read
                // from this check.
                Dictionary<string,object> check=await owner.Call("update",new { path=files[0] });
                if(!owner.Confirm("Signatur geprüft. Update "+Data.S(check,"build")+" starten und YMPDF schließen?","Bitte bestätigen","Fortfahren")||!owner.SaveBeforeExit()) return;
                Dictionary<string,object> result=await owner.Call("update",new { path=files[0], build=Data.S(check,"build") });
                if(Data.Yes(result,"started")) owner.ScheduleClose();
            }
        }

        sealed class ExportDialog {
            public string destination;
            public string backup;
            public TextBlock vault;
            public TextBlock location;
            public Action update;
            public CheckBox weak;
            public CheckBox notes;
            public CheckBox contacts;
            public bool hasScans;
            public Studio owner;
            public string defaultDirectory;
            public void ChooseBackup(){string folder=owner.Folder();if(folder!=null){backup=folder;vault.Text=folder;}}
            /// <summary>
            /// A null backup means the vault path is shown instead of a chosen folder.
            /// </summary>
            public void ResetBackup(){backup=null;vault.Text=owner.vaultPath;}
            /// <summary>
            /// A null destination displays the default directory.
            /// </summary>
            public void ShowLocation(){location.Text=destination??defaultDirectory;}
            /// <summary>
            /// A cancelled picker leaves the destination unchanged; otherwise the update callback
            /// refreshes the view.
            /// </summary>
            public void ChooseDestination(){string folder=owner.Folder();if(folder==null)return;destination=folder;update();}
            public void ResetDestination(){destination=null;update();}
            public void Start(){owner.Run(Export,false);}
            public async Task Export(){
                if(!owner.ConfirmExport(hasScans,notes.IsChecked==true)) return;
                owner.status.Text="Pakete verschlüsseln …";
                // IsChecked is a nullable bool, so comparing with true treats an unset box as
                // false.
                owner.exported=await owner.Call("process",new { folder=destination, backupFolder=backup, records=owner.employees, uploadIds=Data.Arr(owner.analysis,"uploadIds"), acceptWeakPasswordRisk=weak.IsChecked==true, savePasswordNotes=notes.IsChecked==true, persistContacts=contacts.IsChecked==true });
                // The destination is stored even when null, then the job report is cleared and the
                // view redrawn before the book refresh is awaited.
                owner.payrollFolder=destination;
                owner.jobReport=null;
                owner.Draw();
                owner.Result();
                await owner.RefreshBook();
            }
        }

        sealed partial class PeriodAction {
            public Dictionary<string,object>[] periods;
            public Secret secret;
            public Studio owner;
            /// <summary>
            /// Execute is handed to Run rather than awaited directly.
            /// </summary>
            public void Start(){owner.Run(Execute,false);}
            /// <summary>Creates the drafts for the chosen period and then shows the per-person report.</summary>
            public async Task Execute(){owner.Status("Entwürfe werden erstellt …");await owner.StartDrafts(periods,secret);}
        }
    }
}
