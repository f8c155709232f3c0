namespace PelsaTor.Tools.Pdf;
public sealed class PdfSplitControl:UserControl{
 private readonly PdfMergeHistoryStore _history;
 private readonly TextBox _source=new(),_folder=new(),_ranges=new();
 private readonly Label _info=new();
 private readonly CheckedListBox _pages=new();
 private readonly RadioButton _extract=new(){Text="Extraire les pages cochées dans un nouveau PDF",Checked=true},_two=new(){Text="Séparer en deux documents : pages cochées / reste"},_each=new(){Text="Un fichier par page cochée"},_byRanges=new(){Text="Par plages, un fichier par plage :"};
 public PdfSplitControl(PdfMergeHistoryStore history){_history=history;ModernUi.ModuleRoot(this);BuildUi();}
 private void BuildUi(){
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=ModernUi.Background,Padding=new Padding(0)};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));Controls.Add(root);
  root.Controls.Add(PdfToolRows.PathRow("Fichier PDF",_source,"Parcourir…",BrowseSource),0,0);
  _info.Text="Le PDF d'origine restera inchangé. Cochez les pages puis choisissez le mode de séparation.";_info.Dock=DockStyle.Fill;_info.ForeColor=ModernUi.Muted;_info.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(_info,0,1);
  var mid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,BackColor=ModernUi.Background};mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));mid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,380));
  _pages.Dock=DockStyle.Fill;_pages.CheckOnClick=true;_pages.BackColor=ModernUi.SurfaceAlt;_pages.ForeColor=ModernUi.Text;_pages.BorderStyle=BorderStyle.FixedSingle;mid.Controls.Add(_pages,0,0);
  var modes=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12,0,0,0)};
  foreach(var r in new[]{_extract,_two,_each,_byRanges}){r.AutoSize=true;r.ForeColor=ModernUi.Text;r.Margin=new Padding(0,0,0,10);modes.Controls.Add(r);}
  _ranges.Width=340;_ranges.PlaceholderText="Ex. 1-2,4";_ranges.Enabled=false;_ranges.Margin=new Padding(18,0,0,14);ModernUi.StyleInput(_ranges);modes.Controls.Add(_ranges);_byRanges.CheckedChanged+=(_,_)=>_ranges.Enabled=_byRanges.Checked;
  var all=ModernUi.Action("Tout cocher / décocher",false,200);all.Click+=(_,_)=>{bool check=_pages.CheckedIndices.Count<_pages.Items.Count;for(int i=0;i<_pages.Items.Count;i++)_pages.SetItemChecked(i,check);};modes.Controls.Add(all);
  mid.Controls.Add(modes,1,0);root.Controls.Add(mid,0,2);
  root.Controls.Add(PdfToolRows.PathRow("Dossier de sortie",_folder,"Séparer",Split,true),0,3);
 }
 /// <summary>
 /// The output folder defaults to the source's folder; the page list shows each page's size in mm and its rotation.
 /// </summary>
 private void BrowseSource(){using var d=new OpenFileDialog{Filter="PDF (*.pdf)|*.pdf"};if(d.ShowDialog(this)!=DialogResult.OK)return;_source.Text=d.FileName;_folder.Text=Path.GetDirectoryName(d.FileName)??"";LoadPages();}
 private void LoadPages(){_pages.Items.Clear();try{var infos=PdfToolsService.GetPageInfos(_source.Text);for(int i=0;i<infos.Count;i++){var (w,h,rotation)=infos[i];_pages.Items.Add($"Page {i+1} — {w*25.4/72:0} × {h*25.4/72:0} mm{(rotation==0?"":$" — {rotation}°")}");}_info.Text=$"{infos.Count} page(s). Le PDF d'origine restera inchangé. Cochez les pages puis choisissez le mode de séparation.";}catch(Exception ex){MessageBox.Show(this,ex.Message,"Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
 private void Split(){string source=_source.Text.Trim(),folder=_folder.Text.Trim();if(!File.Exists(source)||string.IsNullOrWhiteSpace(folder))return;
  string name=Path.GetFileNameWithoutExtension(source);var pages=_pages.CheckedIndices.Cast<int>().ToList();string detail=_byRanges.Checked?"plages "+_ranges.Text.Trim():"pages "+string.Join(", ",pages.Select(x=>x+1));
  // Every output is named after the source: a_extrait.pdf, a_selection.pdf + a_reste.pdf, a_page_3.pdf, a_1-2.pdf.
  try{List<string> files;
   if(_two.Checked){string selectionPath=Path.Combine(folder,name+"_selection.pdf"),restPath=Path.Combine(folder,name+"_reste.pdf");PdfToolsService.SplitInTwo(source,pages,selectionPath,restPath);files=[selectionPath,restPath];detail+=" / reste";}
   else if(_each.Checked)files=PdfToolsService.SplitEachPage(source,pages,folder,name);
   else if(_byRanges.Checked)files=PdfToolsService.SplitRanges(source,_ranges.Text,folder,name);
   else{string extractPath=Path.Combine(folder,name+"_extrait.pdf");PdfToolsService.ExtractPages(source,pages,extractPath);files=[extractPath];}
   if(files.Count==0)throw new InvalidOperationException("Aucune page du document ne correspond à la sélection.");
   _history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Séparation",FileName=Path.GetFileName(source),PdfCount=files.Count,Pages=detail,Result="Réussie",OutputPath=files.Count==1?files[0]:folder,Message=$"{files.Count} fichier(s) créé(s) : "+string.Join(", ",files.Select(Path.GetFileName)),OriginalPreserved=true});
   MessageBox.Show(this,$"{files.Count} fichier(s) créé(s) dans :\n{folder}\n\nLe fichier d'origine est resté inchangé.","Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  catch(Exception ex){_history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Séparation",FileName=Path.GetFileName(source),Pages=detail,Result="Erreur",OutputPath=folder,Message=ex.Message,OriginalPreserved=true});MessageBox.Show(this,ex.Message,"Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
}
public sealed class PdfCompressControl:UserControl{
 private readonly PdfMergeHistoryStore _history;
 private readonly TextBox _source=new(),_output=new();
 private readonly Label _info=new();
 private readonly RadioButton _lossless=new(){Text="Sans perte : optimiser la structure (texte et images conservés)",Checked=true},_quality=new(){Text="Rastériser les pages à une qualité donnée (le texte n'est plus sélectionnable)"},_target=new(){Text="Rastériser pour atteindre une taille cible"};
 private readonly NumericUpDown _dpi=new(){Minimum=50,Maximum=300,Value=150,Increment=10},_jpeg=new(){Minimum=20,Maximum=100,Value=70,Increment=5},_targetKb=new(){Minimum=20,Maximum=1000000,Value=1000,Increment=100};
 public PdfCompressControl(PdfMergeHistoryStore history){_history=history;ModernUi.ModuleRoot(this);BuildUi();}
 private void BuildUi(){
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=ModernUi.Background,Padding=new Padding(0)};
  root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));Controls.Add(root);
  root.Controls.Add(PdfToolRows.PathRow("Fichier PDF",_source,"Parcourir…",BrowseSource),0,0);
  _info.Text="Le PDF d'origine restera inchangé.";_info.Dock=DockStyle.Fill;_info.ForeColor=ModernUi.Muted;_info.TextAlign=ContentAlignment.MiddleLeft;root.Controls.Add(_info,0,1);
  var options=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=ModernUi.Background,Padding=new Padding(4,8,0,0)};
  FlowLayoutPanel settings(params (string Label,NumericUpDown Box)[] items){var row=new FlowLayoutPanel{AutoSize=true,WrapContents=false,Margin=new Padding(22,0,0,14)};foreach(var (label,box) in items){row.Controls.Add(new Label{Text=label,AutoSize=false,Width=125,Height=28,ForeColor=ModernUi.Text,TextAlign=ContentAlignment.MiddleLeft});box.Width=90;box.Margin=new Padding(0,3,18,0);ModernUi.StyleInput(box);row.Controls.Add(box);}return row;}
  var qualityRow=settings(("Résolution (ppp)",_dpi),("Qualité JPEG (%)",_jpeg));var targetRow=settings(("Taille cible (Ko)",_targetKb));
  foreach(var r in new[]{_lossless,_quality,_target}){r.AutoSize=true;r.ForeColor=ModernUi.Text;r.Margin=new Padding(0,0,0,8);r.CheckedChanged+=(_,_)=>{qualityRow.Enabled=_quality.Checked;targetRow.Enabled=_target.Checked;};}
  options.Controls.Add(_lossless);options.Controls.Add(new Label{Text="Conseillé pour les documents texte ; le gain dépend du fichier.",AutoSize=true,ForeColor=ModernUi.Muted,Margin=new Padding(22,0,0,14)});options.Controls.Add(_quality);options.Controls.Add(qualityRow);options.Controls.Add(_target);options.Controls.Add(targetRow);
  qualityRow.Enabled=targetRow.Enabled=false;root.Controls.Add(options,0,2);
  root.Controls.Add(PdfToolRows.PathRow("Nouveau fichier",_output,"Compresser",Compress,true),0,3);
 }
 private void BrowseSource(){using var d=new OpenFileDialog{Filter="PDF (*.pdf)|*.pdf"};if(d.ShowDialog(this)!=DialogResult.OK)return;_source.Text=d.FileName;_output.Text=Path.Combine(Path.GetDirectoryName(d.FileName)??"",Path.GetFileNameWithoutExtension(d.FileName)+"_compresse.pdf");_info.Text=$"Taille actuelle : {PdfToolRows.FormatSize(new FileInfo(d.FileName).Length)}. Le PDF d'origine restera inchangé.";}
 private void Compress(){string source=_source.Text.Trim(),destination=_output.Text.Trim();if(!File.Exists(source)||string.IsNullOrWhiteSpace(destination))return;
  if(string.Equals(Path.GetFullPath(source),Path.GetFullPath(destination),StringComparison.OrdinalIgnoreCase)){MessageBox.Show(this,"Le fichier résultat doit être différent du PDF d'origine.","Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
  long target=(long)_targetKb.Value*1024;string mode=_lossless.Checked?"Sans perte":_quality.Checked?$"{_dpi.Value} ppp, qualité {_jpeg.Value} %":$"Taille cible {_targetKb.Value} Ko";
  try{Cursor=Cursors.WaitCursor;long before=new FileInfo(source).Length;
   long after=_lossless.Checked?PdfToolsService.Optimize(source,destination):_quality.Checked?PdfToolsService.RasterCompress(source,destination,(int)_dpi.Value,(int)_jpeg.Value):PdfToolsService.RasterCompressToTarget(source,destination,target);
   // The target is a wish: when even the smallest profile is larger, the smallest result is kept and the detail says so.
   string message=$"{PdfToolRows.FormatSize(before)} → {PdfToolRows.FormatSize(after)} ({(after-before)*100.0/Math.Max(1,before):+0;-0;0} %)"+(_target.Checked&&after>target?" — taille cible non atteinte":"");
   _history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Compression",FileName=Path.GetFileName(source),Pages=mode,Result="Réussie",OutputPath=destination,Message=message,OriginalPreserved=true});
   Cursor=Cursors.Default;MessageBox.Show(this,"Nouveau PDF enregistré : "+message+"\n\nLe fichier d'origine est resté inchangé.","Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  catch(Exception ex){Cursor=Cursors.Default;_history.Add(new PdfMergeHistoryItem{Date=DateTime.Now,Operation="Compression",FileName=Path.GetFileName(source),Pages=mode,Result="Erreur",OutputPath=destination,Message=ex.Message,OriginalPreserved=true});MessageBox.Show(this,ex.Message,"Outils PDF",MessageBoxButtons.OK,MessageBoxIcon.Error);}
 }
}
internal static class PdfToolRows{
 /// <summary>
 /// Label, stretching path box and one button, as the rows of PdfEditControl.
 /// </summary>
 public static TableLayoutPanel PathRow(string label,TextBox box,string buttonText,Action click,bool primary=false){var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));row.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,ForeColor=ModernUi.Text,TextAlign=ContentAlignment.MiddleLeft},0,0);box.Dock=DockStyle.Fill;box.Margin=new Padding(0,8,10,8);ModernUi.StyleInput(box);row.Controls.Add(box,1,0);var b=ModernUi.Action(buttonText,primary,125);b.Dock=DockStyle.Fill;b.Margin=new Padding(0,7,0,7);b.Click+=(_,_)=>click();row.Controls.Add(b,2,0);return row;}
 public static string FormatSize(long bytes)=>bytes>=1024*1024?$"{bytes/1048576.0:0.0} Mo":$"{Math.Max(1,bytes/1024)} Ko";
}
