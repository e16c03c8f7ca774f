/*
 * Builds the main window's secondary dialogs in code: the legal tabs, support contact, about box
 * with online and file-based update, a donation card, the window-wide control styles, and the
 * export dialog with its result summary. Each dialog is assembled from the window's layout helpers
 * and shown through Popup. Buttons call back into these same methods, so Legal rebuilds itself for
 * each tab and Result offers ExportOptions again. Slow work runs through Run and Task.Run, and
 * results come back through Dispatcher.BeginInvoke or OnUiThread, with IsClosed checked before the
 * window is touched. The export path reads and writes shared window state (analysis, employees,
 * phones, people, payrollFolder, profilePath, exported), and Result reads the exported dictionary
 * that the export leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixterel.App
{
    partial class Studio : Window
    {
        /// <summary>
        /// Shows the legal dialog with tab selected; indexes 0 to 2 show a text file from
        /// Bridge.Resources, and 3 or higher shows the local-data page. Each tab button calls Legal
        /// again with its own index, so switching tabs builds the whole dialog anew rather than
        /// toggling content.
        /// </summary>
        void Legal(int tab)
        {
            var tabs=new[]{"Nutzungsbedingungen","Datenschutz","Hinweise","Lokale Daten"};
            // The bar has one equal column per tab, and the button for tab i goes into column i,
            // row 0.
            var bar=G("* * * *","*");
            // n copies i because a C# for-loop shares one variable across iterations; a lambda
            // capturing i directly would see its final value 4, and every button would call
            // Legal(4).
            for(var i=0;i<tabs.Length;i++){var n=i;var b=ActionBtn(tabs[i],()=>Legal(n),null,i==tab,false);
                // The help text tells screen readers which tab is open and which buttons switch to
                // another section.
                AutomationProperties.SetHelpText(b,i==tab?"Geöffnet":"Abschnitt öffnen");
                // Only the last button (i==3) gets no right gap, so the 6-unit spacing falls
                // between buttons and not after the final one.
                Add(bar,Gap(b,0,0,i==3?0:6,0),i,0);}
            var panel=V(bar);
            // A negative tab would fail at the file-name array lookup below with an
            // IndexOutOfRangeException, so callers pass 0 to 3.
            if(tab<3){
                var text=Input("",null,360);text.IsReadOnly=true;
                // Maps tab 0 to the terms of use, 1 to the privacy text and 2 to the third-party
                // notices.
                var file=new[]{"LICENSE_YMPDF_DE.txt","DATENSCHUTZ_YMPDF_DE.txt","THIRD_PARTY_NOTICES.txt"}[tab];
                // File.ReadAllText is not wrapped in a try block, so a missing or unreadable
                // resource file makes the exception leave Legal before any popup is shown.
                text.Text=File.ReadAllText(Path.Combine(Bridge.Resources,file));
                // The notices tab puts a sharing warning above the text box; the privacy tab adds
                // its objection note below it instead.
                if(tab==2)Add(panel,Gap(Note("Prüfen Sie Dokumente und Empfänger vor der Weitergabe. JPEG-Dateien und PDFs aus Bildern sind unverschlüsselt. Geben Sie keine Passwortlisten weiter.",null),0,13,0,0));
                Add(panel,Gap(text,0,13,0,9));
                if(tab==1)Add(panel,Note("Widerspruchsrecht · Sie können einer Verarbeitung nach Art. 6 Abs. 1 Buchst. f DSGVO aus Gründen Ihrer besonderen Situation jederzeit widersprechen. Kontakt: support@pelrovia.com.",ink));
                if(tab==2)Add(panel,ActionBtn("Drittanbieter-Lizenzen öffnen",()=>OpenPath(Path.Combine(Bridge.Resources,"licenses")),"folder",false,false));
            }else{
                Add(panel,Gap(T("Passwortlisten",17,ink,600),0,20,0,6));
                Add(panel,Note("Standardordner für geschützte Sicherungen (.ympass)",null));
                Add(panel,Gap(Note(vaultPath,null),0,5,0,14));
                // The vault folder is opened only if it already exists; before the first backup
                // there is nothing to open, so the user gets a warning instead.
                Add(panel,Pair(ActionBtn("Sicherungsordner öffnen",()=>{if(Directory.Exists(vaultPath))OpenPath(vaultPath);else Warn("Noch keine Sicherung im Standardordner.");},"folder",false,false),
                    ActionBtn("Sicherung als Excel speichern",RecoverPasswords,"upload",false,false)));
                Add(panel,Gap(T("Windows-Profil",17,ink,600),0,22,0,7));Add(panel,Note(Path.Combine(profilePath,"MailDrafts.json"),null));
                Add(panel,Gap(Note("Hier liegen Ihre Kontakte, Vorlagen und Kontoeinstellungen. Gespeicherte IMAP-Passwörter entfernen Sie separat in der Windows-Anmeldeinformationsverwaltung. Exportierte Dateien und Sicherungen bleiben erhalten.",null),0,10,0,14));
                // The reset button appears only while ready is true; otherwise the page is
                // informational only.
                if(ready)Add(panel,ActionBtn("Lokale Einstellungen löschen …",ResetLocal,null,false,false));
            }
            // The footer with the legal-notice and support-request buttons is the same for every
            // tab.
            Popup("Rechtliches",panel,864,Pair(ActionBtn("Impressum öffnen",OpenImpressum,"right",false,false),
                ActionBtn("Anfrage vorbereiten",()=>ContactSupport("YMPDF Anfrage"),"mail",false,false)));
        }
        /// <summary>
        /// Shows the support address with a copy button and a button that hands a mailto link to
        /// the shell. Sending is left entirely to the user's mail program.
        /// </summary>
        void ContactSupport(string subject)
        {
            Popup("E-Mail an den Support",V(T("support@pelrovia.com",16,ink,600),Gap(Note("Bitte keine Mitarbeiterdaten oder Passwörter mitsenden. Sie prüfen und versenden die Nachricht selbst.",null),0,12,0,15),ActionBtn("Adresse kopieren",()=>Copy("support@pelrovia.com"),null,false,false),
                Gap(ActionBtn("E-Mail-Programm wählen",()=>{try{
                    // First attempt builds the query with Enc; if the shell refuses it, the second
                    // attempt escapes only the subject with Uri.EscapeDataString, and if that
                    // fails too the user is told to copy the address instead.
                    Process.Start("mailto:support@pelrovia.com?"+Enc("subject",subject));
                }catch{try{Process.Start("mailto:support@pelrovia.com?subject="+Uri.EscapeDataString(subject));}
                    catch{Warn("Kein E-Mail-Programm gefunden. Kopieren Sie die Adresse und schreiben Sie an die angegebene Support-Adresse.");}}},"mail",true,false),0,10,0,0)),540);
        }
        /// <summary>
        /// BeginInvoke queues Close on the dispatcher at background priority, so the current
        /// handler and a running Run, which clears busy, finish before the window closes.
        /// </summary>
        void ScheduleClose(){Dispatcher.BeginInvoke(new Action(Close),System.Windows.Threading.DispatcherPriority.Background);}
        /// <summary>
        /// Opens the legal-notice page with the default browser; if the shell cannot start it, the
        /// warning shows the address to open by hand.
        /// </summary>
        void OpenImpressum()
        {
            try{Process.Start("https://pelrovia.com/impressum/");}
            catch{Warn("Bitte öffnen Sie https://pelrovia.com/impressum/ im Browser.");}
        }
        /// <summary>
        /// Checks the published update manifest and, after user consent, downloads, checks and
        /// starts the installer. Steps are ordered so nothing is written to disk until every check
        /// on the manifest, the installer bytes and the signature size has passed.
        /// </summary>
        void CheckOnlineUpdate()
        {
            // Every failure in the async body, whether network, JSON parsing, version parsing or a
            // failed check, lands in the single catch at the end and is reported in red through
            // Say.
            Run(async()=>{try{
                // The manifest request gets its own client with a 12-second timeout, far shorter
                // than the installer download further down.
                var rawBytes=await new System.Net.Http.HttpClient{Timeout=TimeSpan.FromSeconds(12)}.GetByteArrayAsync("https://pelrovia.com/downloads/ixterel/update.json");
                var raw=Encoding.UTF8.GetString(rawBytes);
                var update=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
                // The running version is fixed here; new Version throws if the manifest's version
                // text is missing or malformed, which the catch turns into a message.
                var current=new Version(App.Version);var latest=new Version(Data.S(update,"version"));
                if(latest<=current){Say("YMPDF ist aktuell.",ink);return;}
                var url=Data.S(update,"url");var sha=Data.S(update,"sha256");
                // The installer URL must start with the fixed download prefix, compared ignoring
                // case, and the expected hash must be exactly 64 characters long.
                if(!url.StartsWith("https://pelrovia.com/downloads/ixterel/",StringComparison.OrdinalIgnoreCase)||sha.Length!=64)
                    throw new InvalidOperationException("Das Update ist unvollständig.");
                var signature=Data.S(update,"signature_url");
                // An empty signature URL still passes at this point and is rejected only after the
                // download; a non-empty one must sit under the same download prefix.
                if(signature!="" && !signature.StartsWith("https://pelrovia.com/downloads/ixterel/",StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Die Update-Signatur verweist auf einen unbekannten Ort.");
                // Nothing is downloaded unless the user confirms with OK and SaveBeforeExit agrees;
                // cancel or close ends the check silently.
                if(MessageBox.Show(this,Data.S(update,"version")+" steht bereit. Installer laden und prüfen?","Aktualisierung verfügbar",MessageBoxButton.OKCancel,MessageBoxImage.Question)!=MessageBoxResult.OK||!SaveBeforeExit())return;
                var target=Path.Combine(Path.GetTempPath(),"YMPDF-Setup-"+Data.S(update,"version")+".exe");
                // The installer download allows up to 15 minutes, because the file can be far
                // larger than the manifest.
                var bytes=await new System.Net.Http.HttpClient{Timeout=TimeSpan.FromMinutes(15)}.GetByteArrayAsync(url);
                // Rejects anything over 20971520 bytes (20 MiB) or whose Data.Hash does not match
                // the manifest hash, compared ignoring case.
                if(bytes.Length>20971520 || !sha.Equals(Data.Hash(bytes),StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Integritätsprüfung fehlgeschlagen. Es wurde keine fremde Datei gestartet.");
                if(signature=="")
                    throw new InvalidOperationException("Die Update-Signatur fehlt. Es wurde keine Datei gestartet.");
                // The signature file is stored next to the installer under the same name with .sig
                // appended.
                var sigPath=Path.Combine(Path.GetTempPath(),"YMPDF-Setup-"+Data.S(update,"version")+".exe.sig");
                var sigBytes=await new System.Net.Http.HttpClient{Timeout=TimeSpan.FromSeconds(18)}.GetByteArrayAsync(signature);
                // The signature must be between 68 and 196608 bytes inclusive; a 40-byte or a
                // 200000-byte answer is rejected before any file is written.
                if(sigBytes.Length<68 || sigBytes.Length>196608)
                    throw new InvalidOperationException("Die Update-Signatur ist unvollständig.");
                // Only here are both files written to the temp folder; Confirm(target) runs before
                // Process.Start and declining it stops there, manifest arguments are joined with
                // spaces (or an empty string if there are none), and the window close is queued
                // afterwards.
                File.WriteAllBytes(target,bytes);File.WriteAllBytes(sigPath,sigBytes);if(!Confirm(target))return;Process.Start(target,Data.Arr(update,"arguments").Length>0?String.Join(" ",Data.Arr(update,"arguments")):"");ScheduleClose();
            }catch(Exception ex){Say("Update nicht gestartet: "+ex.Message,red);}},false);
        }
        /// <summary>
        /// Shows version and environment details with copy, support, online update and
        /// update-from-file actions.
        /// </summary>
        void About()
        {
            // The diagnostic report holds only the product version and the runtime and OS versions
            // read from Environment, so copying it carries no document or contact data.
            var report="YMPDF 6.0.16 · Build 6.0.16.0\nWindows x64 · WPF · Python\n.NET "+Environment.Version+"\nWindows "+Environment.OSVersion.Version;
            Popup("Über YMPDF",V(Note("YMPDF von PelroVia ordnet Lohnunterlagen, schützt PDFs und bereitet E-Mail-Entwürfe vor. Bilder und Dokumente werden lokal verarbeitet.",null),
                Gap(Note(report,ink),0,16,0,16),ActionBtn("Supportdiagnose kopieren",()=>Copy(report),null,false,false),
                Gap(ActionBtn("Supportanfrage vorbereiten",()=>ContactSupport("YMPDF Supportanfrage"),"mail",false,false),0,12,0,12),
                Note("Die Suche ruft die aktuelle Version bei pelrovia.com ab. Dabei werden keine Dokumente oder Kontaktdaten übertragen.",null),
                Gap(ActionBtn("Nach Updates suchen",CheckOnlineUpdate,"right",true,false),0,10,0,10),
                ActionBtn("Update aus Datei …",()=>{var f=Pick("YMPDF Setup und Signatur|*.exe;*.sig",false);if(f.Length==0)return;
                    // An empty pick result means the dialog was cancelled. Bridge.VerifyUpdateFile
                    // runs off the UI thread and tells whether the update started; an exception is
                    // reported and treated as false.
                    Run(async()=>{var started=await Task.Run(()=>{try{return Bridge.VerifyUpdateFile(f);}
                        catch(Exception ex){Say("Update nicht gestartet: "+ex.Message,red);return false;}});
                        // The window closes only when the update file was accepted; a false result
                        // leaves the app open.
                        if(!started)return;ScheduleClose();},false);},"folder",false,false),
                Gap(ActionBtn("Impressum öffnen",OpenImpressum,"right",false,false),0,12,0,0)),540);
        }
        /// <summary>
        /// Builds the fixed 234 by 306 donation card: a tilted logo at the top and the given QR
        /// image in a white box at the bottom, both in the same single grid cell so they can
        /// overlap.
        /// </summary>
        Grid SupportCard(System.Windows.Media.Imaging.BitmapSource code)
        {
            var card=Align(G("*","*"),System.Windows.HorizontalAlignment.Center,System.Windows.VerticalAlignment.Center);
            card.Width=234;card.Height=306;
            var logo=new System.Windows.Media.Imaging.BitmapImage();
            // With BitmapCacheOption.OnLoad the image is decoded during EndInit, so the resource
            // stream can be disposed when the using block ends.
            using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Ymbik.png")){
                logo.BeginInit();logo.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;logo.StreamSource=stream;logo.EndInit();
            }
            // The logo is turned 6 degrees anticlockwise around a point just below its centre, and
            // hit testing is off so clicks reach whatever lies beneath it.
            var image=Add(card,new Image{Source=logo,Width=132,VerticalAlignment=System.Windows.VerticalAlignment.Top,IsHitTestVisible=false,
                RenderTransformOrigin=new System.Windows.Point(.5,.52),RenderTransform=new System.Windows.Media.RotateTransform(-6)});
            RenderOptions.SetBitmapScalingMode(image,System.Windows.Media.BitmapScalingMode.HighQuality);AutomationProperties.SetName(image,"Ymbik");
            // The QR image is fixed at 220 by 220 inside a white rounded box aligned to the bottom
            // of the card.
            var box=Add(card,Align(Box(new Image{Source=code,Width=220,Height=220,SnapsToDevicePixels=true},"#FFFFFF",14,null,7,7),
                System.Windows.HorizontalAlignment.Center,System.Windows.VerticalAlignment.Bottom));
            AutomationProperties.SetName(box,"QR-Code für PelroVia auf Ko-fi");
            // Nearest-neighbour scaling on the box keeps the QR squares hard-edged instead of
            // smoothing them when the image is scaled.
            RenderOptions.SetBitmapScalingMode(box,System.Windows.Media.BitmapScalingMode.NearestNeighbor);
            return card;
        }
        /// <summary>
        /// Loads the embedded support image the same way as the logo, with OnLoad so the stream can
        /// close, and shows it on the donation card with copy and open-link buttons.
        /// </summary>
        void Support()
        {
            var supportImage=new System.Windows.Media.Imaging.BitmapImage();
            using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Support.png")){
                supportImage.BeginInit();supportImage.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                supportImage.StreamSource=stream;supportImage.EndInit();
            }
            Popup("PelroVia unterstützen",V(
                Note("Alle Funktionen bleiben kostenlos. Sie können PelroVia freiwillig über Ko-fi unterstützen.",null),
                Gap(SupportCard(supportImage),0,12,0,10),
                Align(T("ko-fi.com/pelrovia",15,ink,600),System.Windows.HorizontalAlignment.Center,System.Windows.VerticalAlignment.Center)),540,
                Align(H(ActionBtn("Link kopieren",()=>Copy("https://ko-fi.com/pelrovia/?hidefeed=true&widget=true&embed=true"),null,false,false),
                    Gap(ActionBtn("Ko-fi öffnen",()=>{try{Process.Start("https://ko-fi.com/pelrovia/?hidefeed=true&widget=true&embed=true");}
                            catch{Warn("Bitte kopieren Sie den Link.");}},"right",true,true),12,0,0,0)),
                    System.Windows.HorizontalAlignment.Center,System.Windows.VerticalAlignment.Center));
        }
        /// <summary>
        /// Replaces the look of ComboBox, ComboBoxItem, CheckBox, TextBox and PasswordBox by
        /// storing styles in the window's Resources under the control type as key, which makes them
        /// implicit styles for those controls inside the window. Colour fields are spliced into the
        /// XAML text, so each must be a value the XAML parser accepts as a brush, or
        /// XamlReader.Parse throws.
        /// </summary>
        void SetControls()
        {
            // The toggle's IsChecked is bound two-way to IsDropDownOpen with ClickMode Press, so
            // pressing opens or closes the list. The popup keeps the name PART_Popup and is at
            // least as wide as the combo box, and the 31-unit right margin keeps the selected text
            // clear of the arrow.
            Resources[typeof(ComboBox)]=(Style)System.Windows.Markup.XamlReader.Parse(@"<Style  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'  TargetType='ComboBox'>
          <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'>
            <Grid>
              <ToggleButton Focusable='False' IsChecked='{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}' ClickMode='Press'>
                <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>
                  <Border Name='edge' BorderThickness='1' BorderBrush='" + line+@"' Background='"+fog+@"' CornerRadius='8'>
                    <Path Data='M0 0L5 5L10 0' StrokeThickness='1.5' Stroke='"+muted+ @"' HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,13,0'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='" + muted+@"'/></Trigger>
                    <Trigger Property='IsChecked' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='"+red+@"'/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate></ToggleButton.Template>
              </ToggleButton>
              <TextBlock Text='{TemplateBinding Text}' TextTrimming='CharacterEllipsis' Margin='11,0,31,0' Foreground='" + ink+@"' VerticalAlignment='Center' IsHitTestVisible='False'/>
              <Popup Name='PART_Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False'>
                <Border Background='" + white+@"' BorderBrush='" + line+@"' BorderThickness='1' CornerRadius='9' Padding='4' Margin='0,2'
                      MinWidth='{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                  <ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled' CanContentScroll='True'><ItemsPresenter/></ScrollViewer>
                </Border>
              </Popup>
            </Grid>
          </ControlTemplate></Setter.Value></Setter>
        </Style>");
            // The IsSelected trigger comes after IsHighlighted, and later triggers win, so a
            // selected row keeps its selected background even while the mouse is over it.
            Resources[typeof(ComboBoxItem)]=(Style)System.Windows.Markup.XamlReader.Parse(@"<Style  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'  TargetType='ComboBoxItem'>
          <Setter Property='Foreground' Value='" + ink+@"'/>
          <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>
          <Border Name='row' CornerRadius='5' Background='Transparent' Padding='9,7'><ContentPresenter/></Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='row' Property='Background' Value='" + hover+@"'/></Trigger>
            <Trigger Property='IsSelected' Value='True'><Setter TargetName='row' Property='Background' Value='" + redSoft+@"'/><Setter Property='Foreground' Value='" + red+@"'/></Trigger>
          </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            // When checked, the box is filled and the tick shown; the mouse-over trigger comes
            // later, so hovering still recolours the border of a checked box.
            Resources[typeof(CheckBox)]=(Style)System.Windows.Markup.XamlReader.Parse(@"<Style  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'  TargetType='CheckBox'>
          <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>
            <DockPanel Background='Transparent'><Border Name='mark' Width='17' Height='17' Background='" + white+@"' BorderBrush='" + muted+@"' CornerRadius='4' BorderThickness='1'>
                <Path Name='tick' Stroke='White' StrokeThickness='2' Data='M 0 4 L 4 8 L 11 0' Visibility='Collapsed' VerticalAlignment='Center' HorizontalAlignment='Center'/>
            </Border><ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/></DockPanel>
            <ControlTemplate.Triggers>
                <Trigger Property='IsChecked' Value='True'><Setter TargetName='mark' Property='Background' Value='#C83132'/><Setter TargetName='mark' Property='BorderBrush' Value='#C83132'/><Setter TargetName='tick' Property='Visibility' Value='Visible'/></Trigger>
                <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='mark' Property='BorderBrush' Value='" + red+@"'/></Trigger>
            </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            // One template serves both TextBox and PasswordBox by inserting type.Name. The
            // ScrollViewer must be named PART_ContentHost, because both controls place their
            // editable text there, and the border turns red while keyboard focus is inside.
            foreach(var type in new[]{typeof(TextBox),typeof(PasswordBox)})
            Resources[type]=(Style)System.Windows.Markup.XamlReader.Parse(@"<Style  xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'  TargetType='"+type.Name+@"'>
            <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='"+type.Name+@"'>
                <Border Name='edge' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'>
                    <ScrollViewer Name='PART_ContentHost' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>
                </Border>
                <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='edge' Property='BorderBrush' Value='" + red+@"'/></Trigger></ControlTemplate.Triggers>
            </ControlTemplate></Setter.Value></Setter></Style>");
        }
        /// <summary>
        /// Resolves the default browse directory for payrollFolder off the UI thread, then opens
        /// the export dialog. A failure is reported and yields an empty string, and then, like a
        /// closed window, no dialog is shown.
        /// </summary>
        void ExportOptions()
        {
            Run(async()=>{
                var defaultDirectory=await Task.Run(()=>{try{
                    return Bridge.DefaultBrowseDirectory(payrollFolder);
                }catch(Exception ex){Say("Suchordner nicht geöffnet: "+ex.Message,red);return "";}});
                if(IsClosed||defaultDirectory.Length==0)return;ShowExportOptions(defaultDirectory);
            },false);
        }
        /// <summary>
        /// Builds the export dialog. Its locals destination and defaultDirectory are captured by
        /// the button closures and change while the dialog is open, and the export button reads
        /// them only when it is pressed.
        /// </summary>
        void ShowExportOptions(string defaultDirectory)
        {
            // destination starts as payrollFolder and is the folder the vault and the export are
            // checked and created against; the profile button replaces it with profilePath.
            var destination=payrollFolder;
            string backup=null;
            var vault=Note(vaultPath,null);
            // Picking a vault folder makes it the destination, stores it in payrollFolder and shows
            // the backup file name pattern inside that folder.
            var vaultChange=ActionBtn("Anderen Ordner wählen …",()=>{var p=Folder("Sicherungsordner auswählen");
                if(p!=null){payrollFolder=destination=p;vault.Text="Wird neben dem ersten Ausgabedokument abgelegt: "+Path.Combine(p,"DEFAULT_PASSWORD_YYYYMMDD.ympass");}},"folder",false,false);
            var storage=ActionBtn("Windows-Profil",()=>{payrollFolder="";destination=profilePath;vault.Text="Wird automatisch im Windows-Profil gespeichert.";},null,false,false);
            var location=Note("",null);
            // update finds a sample output path for the location note: first the plan entry
            // matching the first record that is not excluded and whose page is within
            // 1..passwordPageCount, then the first non-scan employee with an outputPath, then any
            // employee with one.
            var update=new Action(()=>{var records=Data.Rows(analysis,"records");var plan=Data.Rows(analysis,"plan");
                string path=null;
                // Records and plan are paired by index, and Math.Min stops at the shorter array. A
                // record on page 5 with passwordPageCount 4 is skipped, as is page 0.
                for(var i=0;i<Math.Min(records.Length,plan.Length);i++){int page=Data.N(records[i],"page");
                    if(!Data.Yes(records[i],"excluded")&&page>0&&page<=Data.N(analysis,"passwordPageCount")){path=Data.S(plan[i],"path");break;}}
                if(path==null)foreach(var person in employees)if(!Bridge.ScanLike(person)&&Data.S(person,"outputPath")!=""){path=Data.S(person,"outputPath");break;}
                if(path==null)foreach(var person in employees)if(Data.S(person,"outputPath")!=""){path=Data.S(person,"outputPath");break;}
                if(path==null){location.Text="Es wird ein Speicherort gewählt.";return;}
                // For a path ending in Ausgabe\a.pdf, final is the Ausgabe folder and folder is
                // "Ausgabe", which selects the "directly in the working folder" text.
                var final=Path.GetDirectoryName(path);var folder=Path.GetFileName(final);
                location.Text=final+"\n" + (folder=="Ausgabe" ? "Direkt im aktuellen Bearbeitungsordner." : folder+" wird nur angelegt, wenn Dokumente vorhanden sind.");
            });update.Invoke();
            // Choosing a folder replaces defaultDirectory, which the export's separation check
            // uses, and refreshes the location note.
            var choose=ActionBtn("Ordner wählen …",()=>{var p=Folder("Bearbeitungsordner auswählen");if(p!=null){defaultDirectory=p;update();}},"folder",false,false);
            // The default folder is looked up on a worker thread with a null argument. Both the
            // result and any error are posted back to the UI thread and applied only while the
            // window is still open.
            var useDefault=ActionBtn("Standard verwenden",()=>{try{location.Text="Wird ermittelt …";
                    Task.Run(()=>{try{string result=Bridge.DefaultBrowseDirectory(null);
                        Dispatcher.BeginInvoke(new Action(()=>{if(!IsClosed){defaultDirectory=result;update();}}));
                    }catch(Exception ex){Dispatcher.BeginInvoke(new Action(()=>{if(!IsClosed)location.Text="Standardordner nicht ermittelt: "+ex.Message;}));}});
                }catch(Exception ex){location.Text="Standardordner nicht ermittelt: "+ex.Message;}},null,false,false);
            // All three options start unchecked. weak switches the name policy to warn and lets
            // phone numbers into the specs, notes asks for a plain-text password file per package,
            // and contacts saves edited addresses.
            var weak=Check("Ich akzeptiere das Risiko leicht erratbarer Namenspasswörter.",false,null);
            var notes=Check("PASSWORT.txt neben jedem PDF-Paket speichern (Klartext)",false,null);
            var contacts=Check("Geänderte Adressen im Adressbuch speichern",false,null);
            var hasScans=Array.Exists(employees,person=>Data.Yes(person,"needsOcrReview"));
            // The header counts employees, those for which Review is true, and the entries in the
            // analysis's excluded list.
            var panel=V(Note(employees.Length+" Personen  ·  "+Array.FindAll(employees,Review).Length+" zu prüfen  ·  "+Data.Arr(analysis,"excluded").Length+" ausgeschlossene Seiten",null),
                Gap(T("Speicherort",17,ink,600),0,17,0,7),location,Gap(Pair(choose,useDefault),0,10,0,0),
                Gap(T("Geschützte Passwortliste",17,ink,600),0,17,0,7),vault,Gap(Pair(vaultChange,storage),0,10,0,9),
                Note("Zufällige Passwörter je Person. Die Sicherung (.ympass) lässt sich in der Regel nur mit diesem Windows-Profil auf diesem PC öffnen. Vor einem PC-Wechsel unter Rechtliches → Lokale Daten als Excel sichern.",null),
                Gap(weak,0,17,0,0),Gap(notes,0,15,0,0),Gap(contacts,0,15,0,0),
                Gap(ActionBtn("Export erstellen",()=>{
                // schemaVersion 2 is passed in the same way to WouldOverwrite, Remember and
                // Create. A vault is required only when the analysis reports missingPasswords.
                const int schemaVersion=2;var createVault=Data.Yes(analysis,"missingPasswords");
                // Checks run in order (vault destination present, folder valid, vault apart from
                // the source folder), and the first one that fails warns and stops the export.
                if(createVault&&(destination==null || destination.Length==0)){Warn("Bitte wählen Sie einen Speicherort für die geschützte YMPDF-Sicherung.");return;}
                if(!Bridge.ValidTargetFolder(destination)){Warn("Bitte wählen Sie einen Ordner aus.");return;}
                if(createVault&&!Bridge.PathsAreSeparate(destination,defaultDirectory)){Warn("Der Speicherort für die geschützte Sicherung muss sich von den bearbeiteten Quelldateien unterscheiden.");return;}
                // The check boxes are read here on the UI thread; the export task below uses
                // these copies. ConfirmExport asks about drafts, scans and password notes before
                // the export starts.
                bool acceptWeak=weak.IsChecked==true,saveNotes=notes.IsChecked==true,saveContacts=contacts.IsChecked==true;
                if(!ConfirmExport(hasScans,saveNotes))return;
                // Only the first record that is not excluded and whose page is within the password
                // pages triggers the overwrite check; the break after it ends the loop whatever
                // the check found.
                foreach(var record in Data.Rows(analysis,"records")){int page=Data.N(record,"page");
                    if(!Data.Yes(record,"excluded") && page>0 && page<=Data.N(analysis,"passwordPageCount")){
                        // When WouldOverwrite is true, the baseline is created and stored with up
                        // to three attempts; between attempts the UI thread sleeps 250 ms, and a
                        // third failure warns and cancels the export.
                        if(Bridge.WouldOverwrite(Data.Rows(analysis,"plan"),Data.Arr(analysis,"baseline"),schemaVersion)) for(var attempt=0;attempt<3;attempt++){try{Bridge.Remember(Bridge.CreateBaseline(JS(analysis)),schemaVersion);break;}catch(Exception ex){
                            if(attempt==2){Warn("Der Ausgangsstand der PDF konnte nicht gesichert werden. Kein Export wurde gestartet.\n\n"+ex.Message);return;}
                            System.Threading.Thread.Sleep(250);}}
                        break;}}
                // Builds one spec per employee in employees order; a phone number is included only
                // when weak is checked and phones holds that person's Key.
                var specs=new List<object>();foreach(var person in employees)specs.Add(new Dictionary<string,object>{{"excluded_employee",person["excluded"]},{"strong_password",
                    person.ContainsKey("password")?person["password"]:null},{"phone",acceptWeak && phones.ContainsKey(UniqueKey(person))?phones[UniqueKey(person)]:null}});
                // People is serialized before the background task starts, so the task sees a
                // fixed copy of the people list.
                var peopleJson=JS(People());Run(async()=>{
                var reply=await Task.Run(()=>{try{
                    // Bridge.Create runs on every press, so each export is written with the folder
                    // and options chosen now.
                    Bridge.AvoidResave=false;exported=Data.Obj(Bridge.Create(JSON(new{schema_version=schemaVersion,
                        source_path=Data.S(analysis,"sourcePath"),payroll_folder=destination,average_per_page=Data.N(analysis,"averagePerPage"),
                        document_total=Data.N(analysis,"documentTotal"),password_page_count=Data.N(analysis,"passwordPageCount"),
                        employee_count=employees.Length,separate_output_enabled=true,
                        policy=acceptWeak?"warn":"reject_names",export_action="create",analysis_path=analysis["analysisPath"],employees=peopleJson},false),schemaVersion));var path=analysis["analysisPath"];
                    // Page and path details from the analysis are added to the result so the
                    // result dialog and later steps can read them from one dictionary.
                    var result=exported;result["coveredPages"]=analysis["coveredPages"];result["documentPages"]=Data.N(analysis,"documentTotal");
                    result["passwordPageCount"]=Data.N(analysis,"passwordPageCount");result["excludedPages"]=analysis["excludedPages"];result["analysis_path"]=path;
                    // The confirmation and conditional-delivery files are extras: if either fails,
                    // the export still counts as done and the error is kept as
                    // supplemental_warning.
                    try{result["confirmation_filename"]=Bridge.WriteExportConfirmation(new{status="ok"});
                        result["conditional_filename"]=Bridge.WriteConditionalDelivery(Data.S(analysis,"sourcePath"),Data.S(result,"outputDirectory"),specs,
                            createVault,acceptWeak,saveNotes);}
                    catch(Exception ex){result["supplemental_warning"]="Ergänzende Nachweisdateien konnten nicht erstellt werden: "+ex.Message;}
                    // With contacts checked, phone numbers from phones are copied into each
                    // matching person before saving; the save itself gets three attempts, and a
                    // final failure becomes contactSaveWarning, which Result shows.
                    if(saveContacts)foreach(var item in people){var key=UniqueKey(item.Person);if(phones.ContainsKey(key))item.Person["phone"]=phones[key];}
                    if(saveContacts) for(var attempt=0;attempt<3;attempt++){try{Bridge.SaveContacts(JSON(new{people=JSON(people.ConvertAll(item=>(object)item.Person))}));break;}catch(Exception ex){
                            if(attempt==2)result["contactSaveWarning"]="Die Kontaktdaten konnten nicht im Adressbuch gesichert werden: "+ex.Message;else System.Threading.Thread.Sleep(250);}}
                    return JSON(result)+"\u0001"+path+"\u0001";
                }catch(Exception ex){OnUiThread(()=>Say("Export nicht abgeschlossen: "+ex.Message,red));return null;}});if(reply==null)return;var split=reply.Split('\u0001');
                // The returned JSON is parsed back into exported on this side, the analysis path
                // is added to the recent list, and the result dialog opens.
                OnUiThread(()=>{exported=Data.Obj(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(split[0]));AddRecent(split[1]);Result();});
                },false);
            },"lock",true,false),0,22,0,0));
            Popup("Export vorbereiten",panel,620);
        }
        /// <summary>One person of an export, a copy of the employee as it was exported.</summary>
        sealed class ExportedPerson { public Dictionary<string, object> Person; }
        /// <summary>
        /// Takes the employees as the people of this export and returns their data.
        /// </summary>
        List<object> People()
        {
            var next=new List<ExportedPerson>();foreach(var person in employees)next.Add(new ExportedPerson{Person=new Dictionary<string,object>(person)});
            people=next;return people.ConvertAll(item=>(object)item.Person);
        }
        [System.Runtime.InteropServices.DllImport("shell32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern void SHAddToRecentDocs(uint flags,string path);
        /// <summary>Adds a file to the Windows list of recent documents (SHARD_PATHW).</summary>
        void AddRecent(string path){if(path!="")SHAddToRecentDocs(3,path);}
        /// <summary>
        /// Summarises the last export from the exported dictionary: counts, output folders, the
        /// vault backup, mapping notes, warnings and unencrypted copies. It reads exported only, so
        /// it shows whatever the most recent export stored there.
        /// </summary>
        void Result()
        {
            var panel=V(Note(Data.N(exported,"outputCount")+" PDF-Pakete  ·  "+Data.N(exported,"separateOutputCount")+" Einzeldokumente  ·  "+Data.N(exported,"missingDocuments")+" unvollständige Sätze",null),
                Gap(Note(Data.S(exported,"outputDirectory"),null),0,10,0,14),
                Pair(ActionBtn("Ausgabe öffnen",()=>OpenPath(Data.S(exported,"outputDirectory")),"folder",false,false),ActionBtn("Mitarbeiterordner",()=>OpenPath(Data.S(exported,"employeeDirectory")),"folder",false,false)));
            // The backup section appears only when the export returned a non-empty backupPath,
            // that is, when a vault was written.
            if(Data.S(exported,"backupPath")!=""){
                Add(panel,Gap(T("Geschützte Passwortliste",15,ink,600),0,15,0,5));Add(panel,Note(Data.S(exported,"backupPath"),null));
                Add(panel,Gap(ActionBtn("Sicherungsordner öffnen",()=>OpenPath(Path.GetDirectoryName(Data.S(exported,"backupPath"))),"folder",false,false),0,8,0,0));
            }
            var errors=Data.Arr(exported,"errors");
            // Each mapping error is converted to a string and listed in amber; the heading appears
            // only when there is at least one.
            if(errors.Length>0){Add(panel,Gap(T("Hinweise zur Zuordnung",15,ink,600),0,20,0,7));
                foreach(var error in errors)Add(panel,Gap(Note(Convert.ToString(error),amber),0,3,0,3));}
            if(Data.S(exported,"contactSaveWarning")!="")Add(panel,Note(Data.S(exported,"contactSaveWarning"),amber));
            var clear=V(Gap(T("Unverschlüsselte Kopie speichern",16,ink,600),0,0,0,12));
            // Each save button passes its format key with the file name the export suggested; the
            // plain-text copies are made only on request.
            Add(clear,H(ActionBtn("Passwörter · Excel",()=>SaveList("xlsx",Data.S(exported,"xlsxFilename")),null,false,false),
                Gap(ActionBtn("Passwörter · CSV",()=>SaveList("csv",Data.S(exported,"csvFilename")),null,false,false),8,0,8,0),
                ActionBtn("Kontakte",()=>SaveList("contacts",Data.S(exported,"contactFilename")),null,false,false)));
            Add(clear,Gap(Rule(false),0,16,0,16));
            // Export again returns to ExportOptions, which resolves the default folder once more
            // before showing the dialog.
            Add(clear,Pair(ActionBtn("Erneut exportieren",ExportOptions,null,false,false),ActionBtn("E-Mail-Entwürfe",Drafts,"mail",true,false)));
            Popup("Export abgeschlossen",panel,690,clear);
        }
    }
}
