/*
 * The wizard's footer and browse button: primary is the filled accent button, the other the
 * outlined one. Sizes are design units times scale; in high contrast the system colours are used.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed class StudioButton : Button {
 readonly bool primary;

 internal StudioButton(bool primary,float scale){
  this.primary=primary;
  FlatStyle=FlatStyle.Flat;
  UseMnemonic=false;
  Height=(int)(40*scale);
  Anchor=AnchorStyles.Left|AnchorStyles.Right;
  Font=new Font("Segoe UI Semibold",10.5F*scale*96/72,GraphicsUnit.Pixel);
  Cursor=Cursors.Hand;
  Restyle();
  EnabledChanged+=delegate{Restyle();};
 }

 void Restyle(){
  bool contrast=SystemInformation.HighContrast;
  Color accent=contrast?SystemColors.Highlight:Color.FromArgb(200,49,50);
  Color muted=contrast?SystemColors.GrayText:Color.FromArgb(190,186,194);
  FlatAppearance.BorderSize=primary?0:1;
  FlatAppearance.BorderColor=Enabled?accent:muted;
  BackColor=primary?(Enabled?accent:muted):(contrast?SystemColors.Control:Color.White);
  ForeColor=primary?(contrast?SystemColors.HighlightText:Color.White):(Enabled?accent:muted);
  FlatAppearance.MouseOverBackColor=primary?ControlPaint.Dark(BackColor,0.05F):Color.FromArgb(252,228,227);
 }
}
