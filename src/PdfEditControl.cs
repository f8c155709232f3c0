/*
 * Lets a user open a PDF, reorder, rotate and mark pages for deletion on thumbnails, then save the
 * result to a separate file. All edits live in three collections keyed by the original zero-based
 * page index: _order for display order, _deleted for pages marked for removal, and _rotations for
 * rotation angles. _selectedPosition points to a position in _order, not to a page number. Each
 * action changes these collections and then calls RefreshPreviews, which rebuilds every card.
 * SaveEdited passes the three collections to PdfToolsService.EditPages and records the outcome in
 * the history store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace PelsaTor;
public sealed class PdfEditControl:UserControl{
 private readonly PdfMergeHistoryStore _history;
 private readonly TextBox _source=new(),_output=new();
 private readonly FlowLayoutPanel _pages=new();
 /// <summary>
 /// Holds original page indices in their current display order; card Tags and _selectedPosition are
 /// positions in this list.
 /// </summary>
 private readonly List<int> _order=new();
 /// <summary>
 /// Keyed by original page index, so a deletion mark stays with its page when the page is moved.
 /// </summary>
 private readonly HashSet<int> _deleted=new();
 /// <summary>
 /// Rotate keeps each value in 0..359; a page with no entry is read as 0 through TryGetValue.
 /// </summary>
 private readonly Dictionary<int,int> _rotations=new();
 /// <summary>
 /// -1 means no card is selected, and every page action returns early in that case.
 /// </summary>
 private int _selectedPosition=-1;
 public PdfEditControl(PdfMergeHistoryStore history){_history=history;ModernUi.ModuleRoot(this);BuildUi();}
 private void BuildUi(){
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=ModernUi.Background,Padding=new Padding(0)};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));Controls.Add(root);
  var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,125));top.Controls.Add(Label("Fichier PDF"),0,0);_source.Dock=DockStyle.Fill;_source.Margin=new Padding(0,7,10,7);ModernUi.StyleInput(_source);top.Controls.Add(_source,1,0);var b=ModernUi.Action("Parcourir…",false,110);b.Dock=DockStyle.Fill;b.Margin=new Padding(0,6,0,6);b.Click+=(_,_)=>BrowseSource();top.Controls.Add(b,2,0);root.Controls.Add(top,0,0);
  root.Controls.Add(new Label{Text="Le PDF d'origine restera inchangé. Cliquez sur une miniature puis utilisez les actions. Double-cliquez pour agrandir l'aperçu.",Dock=DockStyle.Fill,ForeColor=ModernUi.Muted,TextAlign=ContentAlignment.MiddleLeft},0,1);
  var mid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=ModernUi.Background};mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));mid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));
  _pages.Dock=DockStyle.Fill;_pages.AutoScroll=true;_pages.WrapContents=true;_pages.BackColor=ModernUi.Surface;_pages.Padding=new Padding(10);mid.Controls.Add(_pages,0,0);
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12,0,0,0)};AddAction(actions,"Monter",MoveUp);AddAction(actions,"Descendre",MoveDown);AddAction(actions,"↶ Rotation -90°",()=>Rotate(-90));AddAction(actions,"↷ Rotation +90°",()=>Rotate(90));AddAction(actions,"Rotation 180°",()=>Rotate(180));AddAction(actions,"Supprimer / Restaurer",ToggleDelete);mid.Controls.Add(actions,1,0);root.Controls.Add(mid,0,2);
  var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));bottom.Controls.Add(Label("Nouveau fichier"),0,0);_output.Dock=DockStyle.Fill;_output.Margin=new Padding(0,8,10,8);ModernUi.StyleInput(_output);bottom.Controls.Add(_output,1,0);var save=ModernUi.Action("Enregistrer",true,125);save.Dock=DockStyle.Fill;save.Margin=new Padding(0,7,0,7);save.Click+=(_,_)=>SaveEdited();bottom.Controls.Add(save,2,0);root.Controls.Add(bottom,0,3);
 }
 private static Label Label(string text)=>new(){Text=text,Dock=DockStyle.Fill,ForeColor=ModernUi.Text,TextAlign=ContentAlignment.MiddleLeft};
 private static void AddAction(FlowLayoutPanel panel,string text,Action action){var b=ModernUi.Action(text,false,180);b.Margin=new Padding(0,0,0,8);b.Click+=(_,_)=>action();panel.Controls.Add(b);}
 /// <summary>
 /// Cancelling the dialog changes nothing. Otherwise the output path is suggested beside the
 /// source, so C:\docs\a.pdf becomes C:\docs\a_modifie.pdf, and any earlier edits are discarded by
 /// LoadPages.
 /// </summary>
 private void BrowseSource(){using var d=new OpenFileDialog{Filter="PDF (*.pdf)|*.pdf"};if(d.ShowDialog(this)!=DialogResult.OK)return;_source.Text=d.FileName;_output.Text=Path.Combine(Path.GetDirectoryName(d.FileName)??"",Path.GetFileNameWithoutExtension(d.FileName)+"_modifie.pdf");LoadPages();}
 /// <summary>
 /// All edits and the selection are cleared because their indices belong to the previous document;
 /// the order starts as the identity 0..count-1.
 /// </summary>
 private void LoadPages(){_order.Clear();_deleted.Clear();_rotations.Clear();_selectedPosition=-1;int count=PdfToolsService.GetPageCount(_source.Text);for(int i=0;i<count;i++)_order.Add(i);RefreshPreviews();}
 /// <summary>
 /// Only PictureBoxes directly inside Panel cards are reached, which matches the layout built by
 /// RefreshPreviews.
 /// </summary>
 private void DisposePreviewImages(){foreach(Control control in _pages.Controls)if(control is Panel panel)foreach(Control inner in panel.Controls)if(inner is PictureBox picture){var image=picture.Image;picture.Image=null;image?.Dispose();}}
 private void RefreshPreviews(){
  // Old thumbnails are disposed before the cards, because disposing the controls does not release
  // the bitmaps they show.
  DisposePreviewImages();var oldCards=_pages.Controls.Cast<Control>().ToArray();_pages.Controls.Clear();foreach(var oldCard in oldCards)oldCard.Dispose();
  // Each card's Tag is its position i in _order, and select reads it back. The label shows the
  // 1-based page number. Any click re-renders every thumbnail. The double-click handler captures
  // the page and rotation from when the card was built, which stays correct because every edit
  // rebuilds the cards.
  for(int i=0;i<_order.Count;i++){int page=_order[i];_rotations.TryGetValue(page,out int rotation);var image=PdfPagePreviewService.RenderThumbnail(_source.Text,page,145,185,rotation);bool deleted=_deleted.Contains(page);var card=new Panel{Width=170,Height=240,BackColor=i==_selectedPosition?ModernUi.Accent:ModernUi.SurfaceAlt,Margin=new Padding(7),Padding=new Padding(7),Tag=i};var pic=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom,Left=7,Top=7,Width=156,Height=185,BackColor=Color.White,Tag=i};var label=new Label{Text=$"Page {page+1}{(rotation==0?"":$" — {rotation}°")}{(deleted?" — SUPPRIMÉE":"")}",Left=7,Top=197,Width=156,Height=34,ForeColor=deleted?ModernUi.Danger:ModernUi.Text,TextAlign=ContentAlignment.MiddleCenter,Tag=i};void select(object? s,EventArgs e){_selectedPosition=(int)card.Tag!;RefreshPreviews();}card.Click+=select;pic.Click+=select;label.Click+=select;pic.DoubleClick+=(_,_)=>ShowLargePreview(page,rotation);card.Controls.Add(pic);card.Controls.Add(label);_pages.Controls.Add(card);}
 }
 private void ShowLargePreview(int pageIndex,int rotation){
  using var form=new Form{Text=$"Aperçu — Page {pageIndex+1}",Icon=AppIcon.Load(),Width=850,Height=900,StartPosition=FormStartPosition.CenterParent,BackColor=ModernUi.Background};
  var picture=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,BackColor=ModernUi.Surface,Image=PdfPagePreviewService.RenderThumbnail(_source.Text,pageIndex,760,800,rotation)};
  // ShowDialog blocks until the window closes, and only then is the large image disposed; the form
  // itself is released by the using declaration.
  form.Controls.Add(picture);form.ShowDialog(this);picture.Image?.Dispose();
 }
 /// <summary>
 /// Swaps the page with the one before it, and the selection follows so that repeated clicks keep
 /// moving the same page; the first position is ignored.
 /// </summary>
 private void MoveUp(){int i=_selectedPosition;if(i<=0)return;var tmp=_order[i-1];_order[i-1]=_order[i];_order[i]=tmp;_selectedPosition=i-1;RefreshPreviews();}
 /// <summary>
 /// Does nothing when there is no selection or the selected card is already last.
 /// </summary>
 private void MoveDown(){int i=_selectedPosition;if(i<0||i>=_order.Count-1)return;var tmp=_order[i+1];_order[i+1]=_order[i];_order[i]=tmp;_selectedPosition=i+1;RefreshPreviews();}
 /// <summary>
 /// The double modulo keeps negative sums in range: with current 0 and -90, (-90%360+360)%360 gives
 /// 270; with current 270 and +180, 450 becomes 90.
 /// </summary>
 private void Rotate(int degrees){int i=_selectedPosition;if(i<0)return;int page=_order[i];_rotations.TryGetValue(page,out int current);_rotations[page]=((current+degrees)%360+360)%360;RefreshPreviews();}
 /// <summary>
 /// HashSet.Add returns false when the page is already marked, so a second call removes the mark
 /// and acts as a toggle.
 /// </summary>
 private void ToggleDelete(){int i=_selectedPosition;if(i<0)return;int page=_order[i];if(!_deleted.Add(page))_deleted.Remove(page);RefreshPreviews();}
 /// <summary>
 /// Returns without any message when the source file is missing or the destination is blank.
 /// </summary>
 private void SaveEdited(){string source=_source.Text.Trim(),destination=_output.Text.Trim();if(!File.Exists(source)||string.IsNullOrWhiteSpace(destination))return;
  // Full paths are compared case-insensitively, so a relative spelling of the source path is also
  // rejected.
  if(string.Equals(Path.GetFullPath(source),Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase)){MessageBox.Show(this,"Le fichier résultat doit être différent du PDF d'origine.","Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
  // The summary lists deleted pages sorted and 1-based. It skips rotations that came back to 0,
  // for example after +90 then -90. It reports reordering only when _order differs from
  // 0..count-1.
  try{PdfToolsService.EditPages(source,_order,_deleted,_rotations,destination);var parts=new List<string>();if(_deleted.Count>0)parts.Add("pages supprimées : "+string.Join(", ",_deleted.OrderBy(x=>x).Select(x=>x+1)));var rotated=_rotations.Where(x=>x.Value!=0).OrderBy(x=>x.Key).ToList();if(rotated.Count>0)parts.Add("rotations : "+string.Join(", ",rotated.Select(x=>$"{x.Key+1}→{x.Value}°")));if(!_order.SequenceEqual(Enumerable.Range(0,_order.Count)))parts.Add("ordre des pages modifié");
   // Pages holds the summary parts joined with " ; " and is empty when the save changed nothing.
   _history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Modification",FileName=Path.GetFileName(source),Pages=string.Join(" ; ",parts),Result="Réussie",OutputPath=destination,Message="Original conservé.",OriginalPreserved=true});
   MessageBox.Show(this,"Nouveau PDF enregistré.\n\nLe fichier d'origine est resté inchangé.","Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  catch(Exception ex){_history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Modification",FileName=Path.GetFileName(source),Result="Erreur",OutputPath=destination,Message=ex.Message,OriginalPreserved=true});MessageBox.Show(this,ex.Message,"Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
}
