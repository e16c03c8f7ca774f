/*
 * A small modal notice in the wizard's style: a title, the message and one OK button. error picks
 * the error icon instead of the information icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class StudioNotice : Form {
 internal readonly Label Message;

 StudioNotice(string title,string message,bool error){
  Text=title;
  FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ShowInTaskbar=false;
  StartPosition=FormStartPosition.CenterParent;AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;
  BackColor=SystemInformation.HighContrast?SystemColors.Control:Color.White;
  var layout=new TableLayoutPanel{AutoSize=true,ColumnCount=2,RowCount=2,Padding=new Padding(20),Dock=DockStyle.Fill};
  layout.Controls.Add(new PictureBox{Image=(error?SystemIcons.Error:SystemIcons.Information).ToBitmap(),SizeMode=PictureBoxSizeMode.AutoSize,Margin=new Padding(0,0,14,0)},0,0);
  Message=new Label{Text=message,AutoSize=true,UseMnemonic=false,MaximumSize=new Size(420,0),Margin=new Padding(0,4,0,18)};
  layout.Controls.Add(Message,1,0);
  var ok=new Button{Text="OK",DialogResult=DialogResult.OK,Anchor=AnchorStyles.Right,AutoSize=true};
  layout.Controls.Add(ok,1,1);
  Controls.Add(layout);
  AcceptButton=ok;CancelButton=ok;
 }

 internal static void Display(IWin32Window owner,string title,string message,bool error){
  using(var notice=new StudioNotice(title,message,error)){
   if(owner==null)notice.StartPosition=FormStartPosition.CenterScreen;
   notice.ShowDialog(owner);
  }
 }
}
