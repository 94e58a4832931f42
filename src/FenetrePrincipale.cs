/*
 * Main window of an animation builder: it keeps an ordered list of frames, shows them as
 * thumbnails in a strip, previews the current frame and passes the frames and settings to Moteur
 * for export. The constructor builds the layout, loads the settings, attaches every handler in
 * Brancher, applies the translated texts and fills the strip. Each edit follows the same path:
 * Memoriser pushes an undo snapshot, the frame list is changed, then Remplir rebuilds the strip,
 * the selection and the preview. The flag remplissage is shared by all handlers so that code can
 * set control values without those changes being taken as user edits. The flag occupe blocks other
 * actions while a save is running. Thumbnails and preview bitmaps are cached per frame object.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using ImageMagick;

namespace AnimationFacile;

/// <summary>Tout ce à quoi l'utilisateur touche.</summary>
internal sealed class FenetrePrincipale : Form
{
  /// <summary>
  /// Loop counts shown in cmbLectures; item index i of the combo maps to Lectures[i]. Item 0 gets
  /// the "endless" text and the others a count, so picking the third item stores 2 in
  /// reglages.Lectures.
  /// </summary>
  private static readonly int[] Lectures = { 0, 1, 2, 3, 5, 10 };

  /// <summary>
  /// Loaded once in the constructor, then changed by the handlers and written back with Enregistrer
  /// after each change.
  /// </summary>
  private readonly Reglages reglages;
  /// <summary>
  /// Ordered frame list; after Remplir, frame i, strip item i and icon i all refer to the same
  /// position.
  /// </summary>
  private readonly List<Trame> trames = new();
  /// <summary>
  /// Undo stack. Each entry keeps the frame objects in order together with their durations at that
  /// moment, because durations are changed in place on Trame objects that the snapshots share.
  /// Memoriser caps it at 60 entries.
  /// </summary>
  private readonly Stack<List<(Trame trame, int duree)>> historique = new();

  // Les miniatures et les composites coûtent du temps et de la mémoire:
  // on ne les refait que quand l'image ou la taille changent.
  private readonly Dictionary<Trame, Bitmap> miniatures = new();
  /// <summary>
  /// Preview composites per frame. They depend on size, placement and background, so ViderApercus
  /// drops all of them on any setting change, and Remplir disposes the entries of frames that are
  /// no longer listed.
  /// </summary>
  private readonly Dictionary<Trame, Bitmap> apercus = new();
  /// <summary>
  /// Built from the source given to the constructor, or from MiseAJour.SourceOfficielle when none
  /// is given.
  /// </summary>
  private readonly MiseAJour miseAJour;

  /// <summary>
  /// Buttons are created in field initializers with no text; AppliquerTextes fills in the labels,
  /// so a language switch only has to run it again.
  /// </summary>
  private readonly Button btnAjouter = Gros();
  private readonly Button btnColler = Bouton();
  private readonly Button btnDupliquer = Bouton();
  private readonly Button btnSupprimer = Bouton();
  private readonly Button btnAvant = Bouton();
  private readonly Button btnApres = Bouton();
  private readonly Button btnInverser = Bouton();
  private readonly Button btnAnnuler = Bouton();
  private readonly Button btnEffacer = Bouton();
  /// <summary>
  /// Items are added in Localizer.Langues order, and the selected index is used to look up the
  /// language code.
  /// </summary>
  private readonly ComboBox cmbLangue = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, Margin = new Padding(3, 6, 3, 3) };
  private readonly Button btnMaj = Bouton();

  /// <summary>
  /// Shows bitmaps taken from apercus; Montrer also tells it the real output size.
  /// </summary>
  private readonly Apercu apercu = new() { Dock = DockStyle.Fill };
  private readonly Button btnLire = new() { AutoSize = true, Height = 34, Margin = new Padding(3) };
  private readonly Button btnPrecedente = new() { Text = "|◀", Width = 44, Height = 34, Margin = new Padding(3) };
  private readonly Button btnSuivante = new() { Text = "▶|", Width = 44, Height = 34, Margin = new Padding(3) };
  private readonly Label lblPosition = new() { AutoSize = true, Margin = new Padding(10, 10, 3, 3) };
  /// <summary>
  /// Drives playback. Each tick moves position forward by one and wraps around, and Montrer sets
  /// Interval to the duration of the new frame.
  /// </summary>
  private readonly System.Windows.Forms.Timer minuterie = new();
  /// <summary>
  /// Index of the frame in the preview. It can point past the end after edits, so Montrer, Remplir
  /// and Lire clamp it before use.
  /// </summary>
  private int position;

  private readonly GroupBox grpImage = Groupe();
  private readonly GroupBox grpTaille = Groupe();
  private readonly GroupBox grpFond = Groupe();
  private readonly GroupBox grpLecture = Groupe();
  private readonly GroupBox grpEnregistrer = Groupe();
  private readonly Label lblDuree = Etiquette();
  private readonly Label lblParSeconde = Etiquette();
  private readonly Label lblLargeur = Etiquette();
  private readonly Label lblHauteur = Etiquette();
  private readonly Label lblPlacement = Etiquette();
  private readonly Label lblLectures = Etiquette();
  private readonly Label lblQualite = Etiquette();
  /// <summary>
  /// Has two roles. With frames selected it sets their duration; with nothing selected it sets the
  /// default duration for frames added later.
  /// </summary>
  private readonly NumericUpDown numDuree = new() { Minimum = Moteur.DureeMin, Maximum = Moteur.DureeMax, Increment = 10, Width = 90 };
  /// <summary>
  /// Frames per second (1 to 50), which btnParSeconde turns into milliseconds per frame.
  /// </summary>
  private readonly NumericUpDown numParSeconde = new() { Minimum = 1, Maximum = 50, Width = 70, Value = 10 };
  private readonly Button btnToutes = Bouton();
  private readonly Button btnParSeconde = Bouton();
  /// <summary>
  /// The 1 to 8000 range is repeated in the Clamp calls of LireReglages, TaillePremiere and
  /// Proportion, because NumericUpDown throws when Value is set outside Minimum..Maximum.
  /// </summary>
  private readonly NumericUpDown numLargeur = new() { Minimum = 1, Maximum = 8000, Width = 80 };
  private readonly NumericUpDown numHauteur = new() { Minimum = 1, Maximum = 8000, Width = 80 };
  private readonly CheckBox chkProportions = new() { AutoSize = true, Checked = true };
  private readonly Button btnTaillePremiere = Bouton();
  /// <summary>
  /// Item order must follow the Placement values: ReglageChange casts the index to Placement, and
  /// AppliquerTextes casts the saved Placement back to an index.
  /// </summary>
  private readonly ComboBox cmbPlacement = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
  private readonly CheckBox chkTransparent = new() { AutoSize = true };
  private readonly Button btnCouleur = Bouton();
  /// <summary>
  /// Colour swatch for the background; its BackColor is also the starting colour of the colour
  /// dialog.
  /// </summary>
  private readonly Panel echantillon = new() { Width = 28, Height = 24, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 6, 3, 3) };
  private readonly ComboBox cmbLectures = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
  private readonly Button btnGif = Gros();
  private readonly Button btnPng = Gros();
  private readonly Button btnWebp = Gros();
  private readonly Button btnImages = Bouton();
  private readonly CheckBox chkTramage = new() { AutoSize = true };
  private readonly CheckBox chkSansPerte = new() { AutoSize = true };
  /// <summary>
  /// Disabled whenever lossless WebP is checked, in LireReglages and in ReglageChange.
  /// </summary>
  private readonly TrackBar barQualite = new() { Minimum = 1, Maximum = 100, TickFrequency = 10, Width = 200, AutoSize = false, Height = 32 };

  /// <summary>
  /// AllowDrop serves both dragging files in and moving frames inside the strip.
  /// </summary>
  private readonly ListView bande = new() { Dock = DockStyle.Fill, View = View.LargeIcon, HideSelection = false, MultiSelect = true, AllowDrop = true, BackColor = Color.FromArgb(248, 248, 246), BorderStyle = BorderStyle.None };
  /// <summary>
  /// Emptied and refilled by Remplir; image index i is the thumbnail of frame i.
  /// </summary>
  private readonly ImageList icones = new() { ImageSize = new Size(112, 84), ColorDepth = ColorDepth.Depth32Bit };
  private readonly Label lblBande = new() { Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 6, 6, 0), ForeColor = Color.DimGray };
  private readonly ToolStripStatusLabel lblEtat = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
  /// <summary>
  /// Opens the file manager on dernierFichier. While it is visible, MettreAJourEtat leaves lblEtat
  /// alone so the "saved" message stays on screen.
  /// </summary>
  private readonly ToolStripStatusLabel lienFichier = new() { IsLink = true, Visible = false };
  /// <summary>
  /// Receives 0 to 100 from the Progress&lt;int&gt; created in EnregistrerAsync.
  /// </summary>
  private readonly ToolStripProgressBar barre = new() { Width = 200, Visible = false };
  private readonly ToolTip astuce = new() { AutoPopDelay = 15000 };

  // Une seule chose à la fois: choisir un réglage pendant un enregistrement
  // ne changerait rien au fichier et ferait croire que "ça ne marche pas".
  private bool occupe;

  /// <summary>
  /// Path shown by lienFichier: the last animation saved, or the first matching image after
  /// exporting frames.
  /// </summary>
  private string? dernierFichier;
  /// <summary>
  /// While true, the handlers for durations, sizes, placement, loop count and strip selection
  /// return at once. Code sets it around every programmatic change; without it, selecting items in
  /// Remplir would stop playback, and filling numDuree would overwrite the durations of the
  /// selected frames and push undo entries.
  /// </summary>
  private bool remplissage;
  /// <summary>
  /// Null until ChercherMajAsync finds a newer version. It decides both the btnMaj label and
  /// whether that button searches or installs.
  /// </summary>
  private VersionDisponible? nouvelleVersion;

  // ------------------------------------------------------------ fabrication de l'écran

  private static Button Bouton()
    => new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 32), Margin = new Padding(3), Padding = new Padding(6, 2, 6, 2) };

  /// <summary>
  /// Taller, semibold variant of Bouton, used for adding frames and for the three export formats.
  /// </summary>
  private static Button Gros()
    => new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 36), Margin = new Padding(3), Padding = new Padding(8, 2, 8, 2), Font = new Font("Segoe UI Semibold", 10f) };

  /// <summary>
  /// Groups docked at the top with AutoSize, so they stack in the scrolling column and grow to fit
  /// their rows.
  /// </summary>
  private static GroupBox Groupe()
    => new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 4, 8, 8), Margin = new Padding(0, 0, 0, 8) };

  private static Label Etiquette()
    => new() { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };

  /// <summary>
  /// sourceMaj replaces the update source when given. Settings are read before anything is shown,
  /// the layout is built, scaled for DPI, filled from the settings, and only then are handlers
  /// attached and texts applied.
  /// </summary>
  public FenetrePrincipale(string? sourceMaj = null)
  {
    // Loaded first, because later steps read from it: LireReglages, the defaults used by
    // AppliquerTextes and the first preview.
    reglages = Reglages.Charger();

    miseAJour = new MiseAJour(sourceMaj ?? MiseAJour.SourceOfficielle);
    Font = new Font("Segoe UI", 10f);
    ClientSize = new Size(1280, 840);
    MinimumSize = new Size(1000, 680);
    StartPosition = FormStartPosition.CenterScreen;
    KeyPreview = true;
    AllowDrop = true;
    // Icon taken from an embedded resource; any failure is ignored and the window keeps the
    // default icon.
    try { Icon = new Icon(typeof(Program).Assembly.GetManifestResourceStream("AnimationFacile.logo.ico")!); } catch { }

    // ------------------------------------------ barre d'outils du haut
    var outils = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(8, 8, 8, 4) };
    // WrapContents lets the toolbar break onto a second row when the window is narrow.
    outils.Controls.AddRange(new Control[]
    {
      btnAjouter, btnColler, Separateur(),
      btnDupliquer, btnSupprimer, btnAvant, btnApres, btnInverser, Separateur(),
      btnAnnuler, btnEffacer
    });

    // ------------------------------------------ langue et mises à jour (tout à droite)
    var droite = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 8, 4) };
    droite.Controls.AddRange(new Control[] { cmbLangue, btnMaj });

    // The first column takes all the width that is left (100 percent) and the AutoSize second
    // column holds the language and update controls, which keeps them at the right edge.
    var entete = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, BackColor = Color.FromArgb(244, 243, 239) };
    entete.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    entete.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    entete.Controls.Add(outils, 0, 0);
    entete.Controls.Add(droite, 1, 0);

    // The same order is relied on at startup (FindIndex) and in the language handler (index to
    // code).
    foreach (var (code, nom) in Localizer.Langues)
    {
      cmbLangue.Items.Add(nom);
    }

    // ------------------------------------------ laboratoire (milieu)
    var centre = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(10, 4, 6, 6), BackColor = Color.FromArgb(36, 38, 43) };
    lblPosition.ForeColor = Color.Gainsboro;
    foreach (var b in new[] { btnLire, btnPrecedente, btnSuivante })
    {
      b.FlatStyle = FlatStyle.Flat;
      b.ForeColor = Color.White;
      b.FlatAppearance.BorderColor = Color.FromArgb(90, 94, 102);
    }
    btnLire.Font = new Font("Segoe UI Semibold", 10f);
    btnLire.BackColor = Color.FromArgb(214, 92, 44);
    centre.Controls.AddRange(new Control[] { btnLire, btnPrecedente, btnSuivante, lblPosition });

    var milieu = new Panel { Dock = DockStyle.Fill };
    milieu.Controls.Add(apercu);
    // apercu (Fill) is added before centre (Bottom), so the transport bar claims the bottom edge
    // and the preview takes the space left over.
    milieu.Controls.Add(centre);

    // ------------------------------------------ colonne de droite
    var droiteP = new Panel { Dock = DockStyle.Right, Width = 400, BackColor = Color.FromArgb(250, 249, 246) };

    var defile = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10, 6, 10, 0) };

    grpImage.Controls.Add(Lignes(
      Ligne(lblDuree, numDuree),
      Ligne(btnToutes),
      Ligne(lblParSeconde, numParSeconde, btnParSeconde)));

    grpTaille.Controls.Add(Lignes(
      Ligne(lblLargeur, numLargeur, lblHauteur, numHauteur),
      Ligne(chkProportions),
      Ligne(btnTaillePremiere),
      Ligne(lblPlacement),
      Ligne(cmbPlacement)));

    grpFond.Controls.Add(Lignes(
      Ligne(chkTransparent, btnCouleur, echantillon)));
    chkTransparent.Margin = new Padding(3, 8, 12, 3);
    chkProportions.Margin = new Padding(3, 8, 8, 3);
    cmbPlacement.Width = 340;

    grpLecture.Controls.Add(Lignes(
      Ligne(lblLectures, cmbLectures)));

    // Added in reverse of the order on screen: with DockStyle.Top the last control added is docked
    // first and ends up at the top, so grpImage shows first and grpLecture last.
    defile.Controls.AddRange(new Control[] { grpLecture, grpFond, grpTaille, grpImage });

    // ------------------------------------------ enregistrer (toujours visible)
    btnGif.BackColor = btnPng.BackColor = btnWebp.BackColor = Color.FromArgb(255, 240, 228);
    // Fixed width with AutoSize off, so the three export buttons line up with left-aligned text.
    foreach (var bouton in new[] { btnGif, btnPng, btnWebp })
    {
      bouton.Width = 352;
      bouton.AutoSize = false;
      bouton.TextAlign = ContentAlignment.MiddleLeft;
    }

    grpEnregistrer.Controls.Add(Lignes(
      Ligne(btnGif),
      Ligne(chkTramage),
      Ligne(btnPng),
      Ligne(btnWebp),
      Ligne(chkSansPerte),
      Ligne(lblQualite, barQualite),
      Ligne(btnImages)));

    barQualite.Width = 150;
    lblQualite.Margin = new Padding(10, 8, 0, 3);

    // The save group sits in a bottom-docked panel, so it stays visible while the settings above
    // it scroll.
    var bas = new Panel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 4, 10, 6) };
    grpEnregistrer.Margin = new Padding(0);
    bas.Controls.Add(grpEnregistrer);

    droiteP.Controls.Add(defile);
    droiteP.Controls.Add(bas);
    // A 1-pixel label docked Left draws the dividing line between the preview and the column.
    droiteP.Controls.Add(new Label { Dock = DockStyle.Left, Width = 1, BackColor = Color.FromArgb(220, 220, 216) });

    // ------------------------------------------ bande (bas)
    bande.LargeImageList = icones;
    // Fixed-height strip area; the Splitter docked next to it lets the user drag the height.
    var zoneBande = new Panel { Dock = DockStyle.Bottom, Height = 200 };
    zoneBande.Controls.Add(bande);
    zoneBande.Controls.Add(lblBande);
    var diviseur = new Splitter { Dock = DockStyle.Bottom, Height = 5, BackColor = Color.FromArgb(220, 220, 216) };

    var etat = new StatusStrip();
    etat.Items.AddRange(new ToolStripItem[] { lblEtat, lienFichier, barre });

    // WinForms docks from the last control added back to the first: the status bar, header, right
    // column, strip and splitter claim their edges, and milieu (Fill) gets what remains. The
    // splitter is docked after zoneBande, so it sits just above it.
    Controls.Add(milieu);
    Controls.Add(diviseur);
    Controls.Add(zoneBande);
    Controls.Add(droiteP);
    Controls.Add(entete);
    Controls.Add(etat);

    // Runs after all controls exist, because it resizes several of them along with the window.
    AgrandirSelonEcran(droiteP, zoneBande);

    // Values are written before Brancher attaches any handler, so they do not trigger saves or
    // previews.
    LireReglages();
    Brancher();

    // Setting the index raises the language handler, but it changes nothing because the code
    // already equals Localizer.Code. FindIndex returns -1 for an unlisted code, which leaves the
    // combo with no selection.
    cmbLangue.SelectedIndex = Array.FindIndex(Localizer.Langues, l => l.Code == Localizer.Code);
    AppliquerTextes();
    Remplir();
    // The update check waits until the window is shown and runs silently (montrer: false); a
    // failure only leaves the button as it is.
    Shown += async (_, _) => await ChercherMajAsync(montrer: false);
  }

  /// <summary>Sur un écran haut-DPI, tout ce qui est en pixels bruts paraît
  /// plus petit: grand écran = grande fenêtre.</summary>
  private void AgrandirSelonEcran(Control colonne, Control zoneBande)
  {
    using var g = CreateGraphics();
    // Scale against the 96 DPI base. At 144 DPI facteur is 1.5, so D(400) gives 600; at 100 %
    // (facteur 1.0) the method returns at once and keeps the designed sizes.
    var facteur = g.DpiX / 96f;
    if (facteur <= 1.01f)
    {
      return;
    }

    int D(int v) => (int)Math.Round(v * facteur);

    colonne.Width = D(400);
    zoneBande.Height = D(200);
    foreach (var b in new[] { btnGif, btnPng, btnWebp })
    {
      b.Width = D(352);
      b.Height = D(38);
    }
    lblBande.Height = D(30);
    cmbPlacement.Width = D(340);
    barQualite.Width = D(150);
    barQualite.Height = D(32);
    cmbLangue.Width = D(130);
    cmbLectures.Width = D(150);
    numDuree.Width = D(90);
    numLargeur.Width = numHauteur.Width = D(80);
    numParSeconde.Width = D(70);
    echantillon.Size = new Size(D(28), D(24));
    // ImageList accepts at most 256 pixels per side. At facteur 2.5, D(112) = 280 is capped to 256
    // while D(84) = 210 stays, so the icon cell no longer keeps the 4:3 shape.
    icones.ImageSize = new Size(Math.Min(256, D(112)), Math.Min(256, D(84)));

    // The screen under the cursor is used. The scaled size is capped to its working area minus 40
    // by 60 pixels, so 1.5 × 1280 × 840 = 1920 × 1260 shrinks on a smaller screen, and so does the
    // minimum size.
    var ecran = Screen.FromPoint(Cursor.Position).WorkingArea;
    ClientSize = new Size(Math.Min(D(1280), ecran.Width - 40), Math.Min(D(840), ecran.Height - 60));
    MinimumSize = new Size(Math.Min(D(1000), ecran.Width - 40), Math.Min(D(680), ecran.Height - 60));
  }

  /// <summary>
  /// A 1-pixel-wide label used as a vertical divider between toolbar groups.
  /// </summary>
  private static Control Separateur()
    => new Label { Width = 1, Height = 28, BackColor = Color.Silver, Margin = new Padding(8, 5, 8, 3) };

  /// <summary>
  /// One row of controls side by side, without wrapping.
  /// </summary>
  private static FlowLayoutPanel Ligne(params Control[] c)
  {
    var l = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Dock = DockStyle.Top };
    l.Controls.AddRange(c);
    return l;
  }

  /// <summary>
  /// Stacks rows in a one-column table; with ColumnCount 1, each Add goes to the next row.
  /// </summary>
  private static Control Lignes(params Control[] lignes)
  {
    var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(0, 4, 0, 0) };
    foreach (var l in lignes)
    {
      t.Controls.Add(l);
    }
    return t;
  }

  // ------------------------------------------------------------ langue

  private void AppliquerTextes()
  {
    // The window title is the same in every language.
    Text = "Animation Facile";

    btnAjouter.Text = Localizer.Translate("ajouter");
    btnColler.Text = Localizer.Translate("coller");
    btnDupliquer.Text = Localizer.Translate("dupliquer");
    btnSupprimer.Text = Localizer.Translate("supprimer");
    btnAvant.Text = "◀ " + Localizer.Translate("avant");
    btnApres.Text = Localizer.Translate("apres") + " ▶";
    btnInverser.Text = Localizer.Translate("inverser");
    btnAnnuler.Text = Localizer.Translate("annuler");
    btnEffacer.Text = Localizer.Translate("effacer");
    // Once an update is known, the button shows the install text with a three-part version.
    btnMaj.Text = nouvelleVersion is null ? Localizer.Translate("bouton.majs") : Localizer.Format("maj.installer", nouvelleVersion.Version.ToString(3));

    grpImage.Text = Localizer.Translate("grp.image");
    grpTaille.Text = Localizer.Translate("grp.taille");
    grpFond.Text = Localizer.Translate("grp.fond");
    grpLecture.Text = Localizer.Translate("grp.lecture");
    grpEnregistrer.Text = Localizer.Translate("grp.enregistrer");

    lblDuree.Text = Localizer.Translate("duree");
    btnToutes.Text = Localizer.Translate("toutes");
    lblParSeconde.Text = Localizer.Translate("parSeconde");
    btnParSeconde.Text = Localizer.Translate("appliquer");
    lblLargeur.Text = Localizer.Translate("largeur");
    lblHauteur.Text = Localizer.Translate("hauteur");
    chkProportions.Text = Localizer.Translate("proportions");
    btnTaillePremiere.Text = Localizer.Translate("taillePremiere");
    lblPlacement.Text = Localizer.Translate("placement");
    // Clearing and refilling the combos raises SelectedIndexChanged; without the flag,
    // ReglageChange would save and rebuild the preview in the middle of the rebuild.
    remplissage = true;
    int ip = cmbPlacement.SelectedIndex;
    cmbPlacement.Items.Clear();
    cmbPlacement.Items.AddRange(new object[] { Localizer.Translate("pl.ajuster"), Localizer.Translate("pl.remplir"), Localizer.Translate("pl.etirer"), Localizer.Translate("pl.centrer") });
    // The previous index is kept across languages. On the first call the combo is empty (ip = -1),
    // so the saved placement is used.
    cmbPlacement.SelectedIndex = ip < 0 ? (int)reglages.Placement : ip;
    chkTransparent.Text = Localizer.Translate("transparent");
    btnCouleur.Text = Localizer.Translate("couleur");
    lblLectures.Text = Localizer.Translate("lectures");
    int il = cmbLectures.SelectedIndex;
    cmbLectures.Items.Clear();
    cmbLectures.Items.Add(Localizer.Translate("sansFin"));
    foreach (var n in Lectures.Skip(1))
    {
      cmbLectures.Items.Add(Localizer.Format("fois", n));
    }
    // A saved count missing from Lectures gives -1 from IndexOf, and Max(0) turns that into the
    // endless choice; for example, a saved 4 selects item 0.
    cmbLectures.SelectedIndex = il < 0 ? Math.Max(0, Array.IndexOf(Lectures, reglages.Lectures)) : il;
    remplissage = false;

    btnGif.Text = Localizer.Translate("gif");
    chkTramage.Text = Localizer.Translate("tramage");
    btnPng.Text = Localizer.Translate("png");
    btnWebp.Text = Localizer.Translate("webp");
    chkSansPerte.Text = Localizer.Translate("sansPerte");
    lblQualite.Text = Localizer.Translate("qualite") + " " + barQualite.Value;
    btnImages.Text = Localizer.Translate("chaqueImage");
    lienFichier.Text = Localizer.Translate("afficherFichier");
    apercu.Message = Localizer.Translate("vide");

    astuce.SetToolTip(btnAjouter, Localizer.Translate("info.ajouter"));
    astuce.SetToolTip(btnColler, Localizer.Translate("info.coller"));
    astuce.SetToolTip(btnAnnuler, Localizer.Translate("info.annuler"));
    astuce.SetToolTip(chkTramage, Localizer.Translate("info.tramage"));
    astuce.SetToolTip(btnGif, Localizer.Translate("info.gif"));
    astuce.SetToolTip(btnPng, Localizer.Translate("info.png"));
    astuce.SetToolTip(btnWebp, Localizer.Translate("info.webp"));
    astuce.SetToolTip(chkSansPerte, Localizer.Translate("info.sansPerte"));
    astuce.SetToolTip(cmbPlacement, Localizer.Translate("info.placement"));
    astuce.SetToolTip(btnMaj, Localizer.Translate("info.maj"));
    astuce.SetToolTip(cmbLangue, Localizer.Translate("info.langue"));

    // Status texts, strip summary and play label are rebuilt in the new language.
    MettreAJourEtat();
  }

  // ------------------------------------------------------------ réglages

  private void LireReglages()
  {
    remplissage = true;
    numLargeur.Value = Math.Clamp(reglages.Largeur, 1, 8000);
    numHauteur.Value = Math.Clamp(reglages.Hauteur, 1, 8000);
    numDuree.Value = Math.Clamp(reglages.DureeParDefaut, Moteur.DureeMin, Moteur.DureeMax);
    chkTransparent.Checked = reglages.FondTransparent;

    chkTramage.Checked = reglages.Tramage;
    chkSansPerte.Checked = reglages.WebpSansPerte;
    barQualite.Value = Math.Clamp(reglages.WebpQualite, 1, 100);
    // The quality slider only applies to lossy WebP.
    barQualite.Enabled = !reglages.WebpSansPerte;

    echantillon.BackColor = Color.FromArgb(reglages.FondR, reglages.FondG, reglages.FondB);
    remplissage = false;
  }

  /// <summary>
  /// Shared handler for every output setting. It copies all controls into reglages, saves, drops
  /// the cached previews and redraws the current frame. Max(0, …) maps a combo with no selection
  /// (-1) to the first entry.
  /// </summary>
  private void ReglageChange()
  {
    if (remplissage)
    {
      return;
    }

    reglages.Largeur = (int)numLargeur.Value;
    reglages.Hauteur = (int)numHauteur.Value;
    reglages.Placement = (Placement)Math.Max(0, cmbPlacement.SelectedIndex);
    reglages.FondTransparent = chkTransparent.Checked;
    reglages.Lectures = Lectures[Math.Max(0, cmbLectures.SelectedIndex)];
    reglages.Tramage = chkTramage.Checked;
    reglages.WebpSansPerte = chkSansPerte.Checked;
    reglages.WebpQualite = barQualite.Value;
    barQualite.Enabled = !chkSansPerte.Checked;

    reglages.Enregistrer();
    // The composites depend on size, placement and background, so they must be rebuilt.
    ViderApercus();
    Montrer();
  }

  // ------------------------------------------------------------ actions

  private void Brancher()
  {
    btnAjouter.Click += (_, _) => Ajouter();
    btnColler.Click += (_, _) => Coller();
    btnDupliquer.Click += (_, _) => Dupliquer();
    btnSupprimer.Click += (_, _) => Supprimer();
    btnAvant.Click += (_, _) => Deplacer(-1);
    btnApres.Click += (_, _) => Deplacer(1);
    btnInverser.Click += (_, _) => Inverser();
    btnAnnuler.Click += (_, _) => Annuler();
    btnEffacer.Click += (_, _) => ToutEffacer();
    btnMaj.Click += async (_, _) => await BoutonMajAsync();

    // Picking the language that is already active does nothing. Otherwise the choice is saved, the
    // texts are applied again, and Remplir redraws the strip and status.
    cmbLangue.SelectedIndexChanged += (_, _) =>
    {
      if (cmbLangue.SelectedIndex >= 0 && Localizer.Langues[cmbLangue.SelectedIndex].Code != Localizer.Code)
      {
        Localizer.Choisir(Localizer.Langues[cmbLangue.SelectedIndex].Code);
        reglages.Langue = Localizer.Code;
        reglages.Enregistrer();
        AppliquerTextes();
        Remplir();
      }
    };

    // Toggles playback based on whether the timer is running.
    btnLire.Click += (_, _) => Lire(!minuterie.Enabled);
    // Stepping stops playback first; Aller wraps, so going back from the first frame shows the
    // last one.
    btnPrecedente.Click += (_, _) => { Lire(false); Aller(position - 1); };
    btnSuivante.Click += (_, _) => { Lire(false); Aller(position + 1); };

    // Stops itself if the list has become empty. Otherwise it wraps: with 5 frames, position 4 is
    // followed by 0. Montrer then sets Interval to the new frame's duration, so each frame is
    // shown for its own time.
    minuterie.Tick += (_, _) =>
    {
      if (trames.Count == 0)
      {
        Lire(false);
        return;
      }
      position = (position + 1) % trames.Count;
      Montrer();
    };

    // With no selection, only the default duration changes and is saved. With a selection, one
    // undo snapshot is pushed and every selected frame gets the value; only the labels change, not
    // the thumbnails.
    numDuree.ValueChanged += (_, _) =>
    {
      if (remplissage)
      {
        return;
      }
      var choisies = Choisies();
      if (choisies.Count == 0)
      {
        reglages.DureeParDefaut = (int)numDuree.Value;
        reglages.Enregistrer();
        return;
      }
      Memoriser();
      foreach (var t in choisies)
      {
        t.Duree = (int)numDuree.Value;
      }
      MettreAJourLibelles();
    };

    // Applies the duration to every frame with one undo snapshot, and also makes it the default
    // for new frames.
    btnToutes.Click += (_, _) =>
    {
      if (trames.Count == 0)
      {
        return;
      }
      Memoriser();
      foreach (var t in trames)
      {
        t.Duree = (int)numDuree.Value;
      }
      reglages.DureeParDefaut = (int)numDuree.Value;
      reglages.Enregistrer();
      MettreAJourLibelles();
    };

    btnParSeconde.Click += (_, _) =>
    {
      // Frames per second to milliseconds: 25 gives 40 ms and 3 gives round(333.3) = 333, then
      // clamped to the engine's range.
      int d = Math.Clamp((int)Math.Round(1000d / (double)numParSeconde.Value), Moteur.DureeMin, Moteur.DureeMax);
      // Writing numDuree without the flag would run its handler on the selected frames and push a
      // second undo entry; the PerformClick that follows applies the value to all frames with a
      // single snapshot.
      remplissage = true;
      numDuree.Value = d;
      remplissage = false;
      btnToutes.PerformClick();
    };

    numLargeur.ValueChanged += (_, _) => Proportion(tailleX: true);
    numHauteur.ValueChanged += (_, _) => Proportion(tailleX: false);
    btnTaillePremiere.Click += (_, _) => TaillePremiere();
    cmbPlacement.SelectedIndexChanged += (_, _) => ReglageChange();
    chkTransparent.CheckedChanged += (_, _) => ReglageChange();

    // After a colour is picked, an active transparent background is switched off. That change
    // raises CheckedChanged, which already calls ReglageChange, so it is called directly only in
    // the other branch, to avoid running it twice.
    btnCouleur.Click += (_, _) =>
    {
      using var dialogue = new ColorDialog
      {
        Color = echantillon.BackColor,
        FullOpen = true
      };
      if (dialogue.ShowDialog(this) != DialogResult.OK)
      {
        return;
      }
      echantillon.BackColor = dialogue.Color;
      reglages.FondR = dialogue.Color.R;
      reglages.FondG = dialogue.Color.G;
      reglages.FondB = dialogue.Color.B;
      if (chkTransparent.Checked)
      {
        chkTransparent.Checked = false;
      }
      else
      {
        ReglageChange();
      }
    };

    cmbLectures.SelectedIndexChanged += (_, _) => ReglageChange();
    chkTramage.CheckedChanged += (_, _) => ReglageChange();
    chkSansPerte.CheckedChanged += (_, _) => ReglageChange();
    barQualite.ValueChanged += (_, _) =>
    {
      lblQualite.Text = Localizer.Translate("qualite") + " " + barQualite.Value;
      ReglageChange();
    };

    // Async handlers: the window stays responsive while the file is written.
    btnGif.Click += async (_, _) => await EnregistrerAsync(Format.Gif);
    btnPng.Click += async (_, _) => await EnregistrerAsync(Format.Png);
    btnWebp.Click += async (_, _) => await EnregistrerAsync(Format.Webp);
    btnImages.Click += (_, _) => EnregistrerImages();

    lienFichier.Click += (_, _) =>
    {
      if (dernierFichier is not null && File.Exists(dernierFichier))
      {
        // Starts the file manager with the saved file selected; the path is quoted so names with
        // spaces stay in one argument.
        Process.Start("explorer.exe", "/select,\"" + dernierFichier + "\"");
      }
    };

    // The first entry of SelectedIndices becomes the previewed frame, playback stops and numDuree
    // shows that frame's duration under the flag, so the value is not written back to the other
    // selected frames. With an empty selection only the preview is refreshed.
    bande.SelectedIndexChanged += (_, _) =>
    {
      if (remplissage)
      {
        return;
      }
      int i = bande.SelectedIndices.Count > 0 ? bande.SelectedIndices[0] : -1;
      if (i >= 0)
      {
        Lire(false);
        position = i;
        remplissage = true;
        numDuree.Value = Math.Clamp(trames[i].Duree, Moteur.DureeMin, Moteur.DureeMax);
        remplissage = false;
      }
      Montrer();
    };

    bande.ItemDrag += (_, _) =>
    {
      if (!occupe)
      {
        // An internal move carries a plain string; SurvolBande sees text data as a move and file
        // data as a copy. No drag starts while a save is running.
        bande.DoDragDrop("deplacer", DragDropEffects.Move);
      }
    };
    bande.DragOver += (_, e) => SurvolBande(e);
    bande.DragEnter += (_, e) => SurvolBande(e);
    // Removes the insertion mark when the pointer leaves the strip.
    bande.DragLeave += (_, _) => bande.InsertionMark.Index = -1;
    bande.DragDrop += (_, e) => DeposerBande(e);

    // Double-clique = on regarde ce qu'on vient de monter.
    bande.MouseDoubleClick += (_, _) => Lire(true);

    // Clic droit: même chose que les boutons, accessible sans viser trois petits boutons.
    var menu = new ContextMenuStrip();
    // The items are rebuilt each time the menu opens, so they follow the current language.
    menu.Opening += (_, _) =>
    {
      menu.Items.Clear();
      menu.Items.Add(Localizer.Translate("dupliquer"), null, (_, _) => Dupliquer());
      menu.Items.Add(Localizer.Translate("supprimer"), null, (_, _) => Supprimer());
      menu.Items.Add(Localizer.Translate("avant"), null, (_, _) => Deplacer(-1));
      menu.Items.Add(Localizer.Translate("apres"), null, (_, _) => Deplacer(1));
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add(Localizer.Translate("selectTout"), null, (_, _) => ToutChoisir());
    };
    bande.ContextMenuStrip = menu;

    // Des images peuvent aussi être "tirées" de l'Explorer sur toute la fenêtre.
    DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    // Files dropped on the window outside the strip are appended at the end; the strip handles its
    // own drops through DeposerBande.
    DragDrop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] chemins) AjouterFichiers(chemins, trames.Count); };

    // KeyPreview, set in the constructor, lets the form see keys before the focused control.
    KeyDown += Touches;
    // Stops playback and saves the settings before the window closes.
    FormClosing += (_, _) =>
    {
      minuterie.Stop();
      reglages.Enregistrer();
    };
  }

  /// <summary>
  /// Keyboard shortcuts for the same actions as the buttons. Space toggles playback unless a button
  /// has focus, where Space would press it; SuppressKeyPress keeps the key from reaching the
  /// focused control.
  /// </summary>
  private void Touches(object? s, KeyEventArgs e)
  {
    // Pas de raccourci quand on est en train de taper une durée à la main.
    if (ActiveControl is NumericUpDown or TextBox)
    {
      return;
    }

    if (e.Control && e.KeyCode == Keys.V) { Coller(); e.Handled = true; }
    else if (e.Control && e.KeyCode == Keys.Z) { Annuler(); e.Handled = true; }
    else if (e.Control && e.KeyCode == Keys.A) { ToutChoisir(); e.Handled = true; }
    else if (e.Control && e.KeyCode == Keys.D) { Dupliquer(); e.Handled = true; }
    else if (e.Control && e.KeyCode == Keys.O) { Ajouter(); e.Handled = true; }
    else if (e.KeyCode == Keys.Delete) { Supprimer(); e.Handled = true; }
    else if (e.KeyCode == Keys.Space && ActiveControl is not Button) { Lire(!minuterie.Enabled); e.Handled = e.SuppressKeyPress = true; }
  }

  // ------------------------------------------------------------ images

  private void Ajouter()
  {
    // The image filter is built from Moteur.Extensions, so ".png" and ".gif" become "*.png;*.gif".
    using var dialogue = new OpenFileDialog
    {
      Title = Localizer.Translate("ajouter"),
      Multiselect = true,
      Filter = Localizer.Translate("filtre.images") + "|" + string.Join(";", Moteur.Extensions.Select(x => "*" + x)) + "|" + Localizer.Translate("filtre.tous") + "|*.*"
    };

    // On repart là où on s'était arrêté: parcourir les dossiers à chaque fois, c'est la corvée.
    if (Directory.Exists(reglages.DossierImages))
    {
      dialogue.InitialDirectory = reglages.DossierImages;
    }

    if (dialogue.ShowDialog(this) != DialogResult.OK)
    {
      return;
    }

    // Remembers the folder of the first chosen file for the next time the dialog opens.
    reglages.DossierImages = Path.GetDirectoryName(dialogue.FileNames[0]);
    reglages.Enregistrer();
    // New frames go right after the selection.
    AjouterFichiers(dialogue.FileNames, PositionInsertion());
  }

  /// <summary>
  /// Index after the highest selected frame: with 1 and 3 selected it returns 4; with no selection
  /// it returns the end of the list.
  /// </summary>
  private int PositionInsertion()
    => bande.SelectedIndices.Count > 0 ? bande.SelectedIndices.Cast<int>().Max() + 1 : trames.Count;

  /// <summary>
  /// Expands folders into their image files and keeps existing files as they are. It opens each
  /// file through Moteur.Ouvrir, inserts all resulting frames at ou in one undo step, selects them,
  /// and lists the files that failed.
  /// </summary>
  private void AjouterFichiers(IEnumerable<string> chemins, int ou)
  {
    var paquet = new List<string>();
    foreach (var chemin in chemins)
    {
      if (Directory.Exists(chemin))
      {
        // Only files accepted by Moteur.EstImage are kept, sorted with OrdreNaturel.
        paquet.AddRange(Directory.GetFiles(chemin).Where(Moteur.EstImage).OrderBy(x => x, new OrdreNaturel()));
      }
      else if (File.Exists(chemin))
      {
        paquet.Add(chemin);
      }
    }
    if (paquet.Count == 0)
    {
      return;
    }

    // Les images déposées ensemble gardent leur ordre (01 Idle, 02 Idle...): jamais
    // l'ordre d'arrivée du glisser-déposer, sinon l'animation saute d'une image à l'autre.
    if (chemins.Count() > 1)
    {
      // Several paths are merged into one list and sorted together, so the final order does not
      // depend on the order in which the drop or the dialog delivered them.
      paquet.Sort(new OrdreNaturel());
    }

    Memoriser();
    // Read before inserting, to know whether these are the very first frames.
    bool premierePlage = trames.Count == 0;
    var ajoutees = new List<Trame>();
    var illisibles = new List<string>();

    Cursor = Cursors.WaitCursor;
    try
    {
      foreach (var fichier in paquet)
      {
        try
        {
          // Opened with the current duration value; AddRange because one file can yield several
          // frames.
          ajoutees.AddRange(Moteur.Ouvrir(fichier, (int)numDuree.Value));
        }
        catch
        {
          // A failure does not stop the batch; the file name is kept for the warning, which lists
          // at most 15.
          illisibles.Add(Path.GetFileName(fichier));
        }
      }
    }
    finally
    {
      Cursor = Cursors.Default;
    }

    // The target index can come from a selection or a drop mark, so it is clamped to 0..Count
    // before inserting.
    ou = Math.Clamp(ou, 0, trames.Count);
    trames.InsertRange(ou, ajoutees);

    // Sur la toute première image, on prend ses mesures pour toute la plage.
    if (premierePlage && ajoutees.Count > 0)
    {
      // The output size takes the size of the first frame.
      TaillePremiere();
    }

    // The new frames end up selected and the preview moves to the first of them.
    Remplir(debut: ou, choisir: ajoutees.Count);

    if (illisibles.Count > 0)
    {
      MessageBox.Show(this, Localizer.Translate("illisibles") + Environment.NewLine + Environment.NewLine +
                            string.Join(Environment.NewLine, illisibles.Take(15)),
                      "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  /// <summary>
  /// A file list on the clipboard is handled like dropped files; otherwise a bitmap is pasted as
  /// one frame after the selection. Clipboard errors only show their message in the status bar.
  /// </summary>
  private void Coller()
  {
    try
    {
      if (Clipboard.ContainsFileDropList())
      {
        AjouterFichiers(Clipboard.GetFileDropList().Cast<string>(), PositionInsertion());
        return;
      }
      // Disposed once Moteur.DepuisBitmap has built the frame image from it.
      using var image = Clipboard.GetImage();
      if (image is null)
      {
        lblEtat.Text = Localizer.Translate("rienColler");
        return;
      }

      Memoriser();
      bool premierePlage = trames.Count == 0;
      var t = new Trame { Image = Moteur.DepuisBitmap(image), Duree = (int)numDuree.Value, Nom = Localizer.Translate("collee") };
      int ou = PositionInsertion();
      trames.Insert(ou, t);
      if (premierePlage)
      {
        TaillePremiere();
      }
      Remplir(debut: ou, choisir: 1);
    }
    catch (Exception ex)
    {
      lblEtat.Text = ex.Message;
    }
  }

  /// <summary>
  /// Selected frames in index order; indices past the end of trames are ignored.
  /// </summary>
  private List<Trame> Choisies()
    => bande.SelectedIndices.Cast<int>().OrderBy(i => i).Where(i => i < trames.Count).Select(i => trames[i]).ToList();

  /// <summary>
  /// Pushes a snapshot before a change. Past 60 entries, Reverse turns the stack into oldest-first
  /// order, Skip(1) drops the oldest, and pushing the rest back puts the newest on top again; 61
  /// entries become 60.
  /// </summary>
  private void Memoriser()
  {
    // The durations are stored next to the frames because Duree is edited in place on the same
    // objects.
    historique.Push(trames.Select(t => (t, t.Duree)).ToList());
    while (historique.Count > 60)
    {
      var garder = historique.Reverse().Skip(1).ToList();
      historique.Clear();
      foreach (var g in garder)
      {
        historique.Push(g);
      }
    }
    btnAnnuler.Enabled = true;
  }

  /// <summary>
  /// Restores the previous order and durations. Remplir then disposes the cached bitmaps of frames
  /// that are not in the restored list. An entry, once popped, cannot be restored again.
  /// </summary>
  private void Annuler()
  {
    if (historique.Count == 0)
    {
      return;
    }
    Lire(false);
    var etatPrecedent = historique.Pop();
    trames.Clear();
    foreach (var (t, duree) in etatPrecedent)
    {
      t.Duree = duree;
      trames.Add(t);
    }
    Remplir();
    lblEtat.Text = Localizer.Translate("annule");
  }

  /// <summary>
  /// Copies of the selected frames are inserted right after the last selected one, in the same
  /// order. With frames 1 and 3 selected out of 5, the copies go to index 4 and stay selected.
  /// </summary>
  private void Dupliquer()
  {
    var indices = bande.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
    if (indices.Count == 0)
    {
      return;
    }
    Memoriser();
    int ou = indices.Last() + 1;
    var copies = indices.Select(i => new Trame { Image = trames[i].Image.Clone(), Duree = trames[i].Duree, Nom = trames[i].Nom }).ToList();
    trames.InsertRange(ou, copies);
    Remplir(debut: ou, choisir: copies.Count);
  }

  /// <summary>
  /// Removes from the highest index down, so earlier removals do not shift the indices still to be
  /// removed.
  /// </summary>
  private void Supprimer()
  {
    var indices = bande.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList();
    if (indices.Count == 0)
    {
      return;
    }
    Lire(false);
    Memoriser();
    foreach (var i in indices)
    {
      trames.RemoveAt(i);
    }
    // indices.Last() is the lowest deleted index, so the frame that moved into its place gets
    // selected, or the new last frame if the tail was removed. An empty list gives -1 and nothing
    // is selected.
    int suivante = Math.Min(indices.Last(), trames.Count - 1);
    Remplir(debut: suivante, choisir: suivante >= 0 ? 1 : 0);
  }

  /// <summary>
  /// Moves the selection one step as a block: it is removed and inserted again, contiguous, at
  /// first index + sens, so gaps in a scattered selection close up. It does nothing when the block
  /// already touches the edge in that direction.
  /// </summary>
  private void Deplacer(int sens)
  {
    var indices = bande.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
    if (indices.Count == 0)
    {
      return;
    }
    if ((sens < 0 && indices.First() == 0) || (sens > 0 && indices.Last() == trames.Count - 1))
    {
      return;
    }

    Memoriser();
    var enleves = indices.Select(i => trames[i]).ToList();
    foreach (var i in indices.OrderByDescending(i => i))
    {
      trames.RemoveAt(i);
    }
    // With 1 2 3 4 5 and index 0 moved right: after removal, 2 3 4 5 takes the frame at index 1,
    // giving 2 1 3 4 5. With items 1 and 2 moved left in 2 1 3 4 5, they go to index 0, giving 1 3
    // 2 4 5.
    int ou = Math.Clamp(indices.First() + sens, 0, trames.Count);
    trames.InsertRange(ou, enleves);
    Remplir(debut: ou, choisir: enleves.Count);
  }

  /// <summary>
  /// With two or more frames selected, only those positions are reversed: A B C D E with 0, 2 and 4
  /// selected becomes E B C D A. Otherwise the whole list is reversed.
  /// </summary>
  private void Inverser()
  {
    if (trames.Count < 2)
    {
      return;
    }
    Memoriser();
    var indices = bande.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
    if (indices.Count > 1)
    {
      // Seulement la sélection.
      var pris = indices.Select(i => trames[i]).ToList();
      pris.Reverse();
      for (int i = 0; i < indices.Count; i++)
      {
        trames[indices[i]] = pris[i];
      }
      Remplir();
      return;
    }
    trames.Reverse();
    Remplir();
  }

  /// <summary>
  /// Asks for confirmation and pushes a snapshot first, so clearing can be undone.
  /// </summary>
  private void ToutEffacer()
  {
    if (trames.Count == 0)
    {
      return;
    }
    if (MessageBox.Show(this, Localizer.Translate("effacer.question"), "Animation Facile", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
    {
      return;
    }
    Lire(false);
    Memoriser();
    trames.Clear();
    Remplir();
  }

  private void ToutChoisir()
  {
    // Under the flag, selecting each item does not run the strip handler for every item.
    remplissage = true;
    foreach (ListViewItem item in bande.Items)
    {
      item.Selected = true;
    }
    remplissage = false;
    MettreAJourEtat();
  }

  /// <summary>
  /// Picks copy for files and move for internal drags, then places the insertion mark on the
  /// nearest item, after it when the pointer is past its middle. For an item with left 100 and
  /// width 120, the middle is 160, so x = 170 puts the mark after it.
  /// </summary>
  private void SurvolBande(DragEventArgs e)
  {
    if (e.Data.GetDataPresent(DataFormats.FileDrop))
    {
      e.Effect = DragDropEffects.Copy;
    }
    else if (e.Data.GetDataPresent(DataFormats.StringFormat))
    {
      e.Effect = DragDropEffects.Move;
    }
    else
    {
      e.Effect = DragDropEffects.None;
      return;
    }

    // Repère qui montre où l'image arrivera: sans lui on largue et on espère.
    var p = bande.PointToClient(new Point(e.X, e.Y));
    int i = bande.InsertionMark.NearestIndex(p);
    if (i < 0)
    {
      bande.InsertionMark.Index = -1;
      return;
    }
    var r = bande.GetItemRect(i);
    bande.InsertionMark.AppearsAfterItem = p.X > r.Left + r.Width / 2;
    bande.InsertionMark.Index = i;
  }

  /// <summary>
  /// Turns the insertion mark into a list index: before or after the marked item, or the end when
  /// there is no mark.
  /// </summary>
  private int IndexDepot()
  {
    int i = bande.InsertionMark.Index;
    if (i < 0)
    {
      return trames.Count;
    }
    return bande.InsertionMark.AppearsAfterItem ? i + 1 : i;
  }

  /// <summary>
  /// The target index is read before the mark is cleared. Files are inserted there; an internal
  /// move takes the current selection.
  /// </summary>
  private void DeposerBande(DragEventArgs e)
  {
    int ou = IndexDepot();
    bande.InsertionMark.Index = -1;

    if (e.Data.GetData(DataFormats.FileDrop) is string[] chemins)
    {
      AjouterFichiers(chemins, ou);
      return;
    }

    var indices = bande.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
    if (indices.Count == 0)
    {
      return;
    }

    Memoriser();
    var deplacees = indices.Select(i => trames[i]).ToList();
    // The target is reduced by the number of moved frames that were before it. In A B C D E,
    // moving 0 and 1 to before E (4) gives 2; C D E takes them at 2, giving C D A B E.
    ou -= indices.Count(i => i < ou); // on compte après les avoir enlevées
    foreach (var i in indices.OrderByDescending(i => i))
    {
      trames.RemoveAt(i);
    }
    ou = Math.Clamp(ou, 0, trames.Count);
    trames.InsertRange(ou, deplacees);
    Remplir(debut: ou, choisir: deplacees.Count);
  }

  // ------------------------------------------------------------ taille

  private void TaillePremiere()
  {
    if (trames.Count == 0)
    {
      return;
    }
    // Both fields are set under the flag so Proportion does not rescale one from the other;
    // ReglageChange then stores both together.
    remplissage = true;
    numLargeur.Value = Math.Clamp(trames[0].Largeur, 1, 8000);
    numHauteur.Value = Math.Clamp(trames[0].Hauteur, 1, 8000);
    remplissage = false;
    ReglageChange();
  }

  /// <summary>
  /// Keeps the aspect ratio from the saved size, which still holds the values from before this
  /// edit. At 800 × 600, a width of 400 gives a height of 400 × 600 / 800 = 300. The second field
  /// is set under the flag, then both are saved.
  /// </summary>
  private void Proportion(bool tailleX)
  {
    if (remplissage)
    {
      return;
    }
    if (chkProportions.Checked && reglages.Largeur > 0 && reglages.Hauteur > 0)
    {
      remplissage = true;
      if (tailleX)
      {
        numHauteur.Value = Math.Clamp((int)Math.Round((double)numLargeur.Value * reglages.Hauteur / reglages.Largeur), 1, 8000);
      }
      else
      {
        numLargeur.Value = Math.Clamp((int)Math.Round((double)numHauteur.Value * reglages.Largeur / reglages.Hauteur), 1, 8000);
      }
      remplissage = false;
    }
    ReglageChange();
  }

  // ------------------------------------------------------------ bande

  private void Remplir(int debut = -1, int choisir = 0)
  {
    // Under the flag, selecting items while rebuilding does not reach the selection handler;
    // BeginUpdate avoids repainting for each item.
    remplissage = true;
    bande.BeginUpdate();
    bande.Items.Clear();
    // Only the list is emptied; the cached thumbnails are kept and added back by Miniature.
    icones.Images.Clear();

    // Thumbnails of frames no longer in the list are disposed; those still listed are reused.
    foreach (var vieux in miniatures.Keys.Where(t => !trames.Contains(t)).ToList())
    {
      miniatures[vieux].Dispose();
      miniatures.Remove(vieux);
    }

    for (int i = 0; i < trames.Count; i++)
    {
      icones.Images.Add(Miniature(trames[i]));
      bande.Items.Add(new ListViewItem(Libelle(i), i));
    }

    if (debut >= 0)
    {
      // Selects choisir items from debut, stopping at the end of the list.
      for (int i = debut; i < Math.Min(trames.Count, debut + choisir); i++)
      {
        bande.Items[i].Selected = true;
      }
    }

    bande.EndUpdate();

    if (debut >= 0 && debut < trames.Count)
    {
      bande.EnsureVisible(debut);
      position = debut;
    }

    // The duration box shows the first selected frame's duration without writing it to the others.
    if (bande.SelectedIndices.Count > 0)
    {
      numDuree.Value = Math.Clamp(trames[bande.SelectedIndices[0]].Duree, Moteur.DureeMin, Moteur.DureeMax);
    }
    remplissage = false;

    // After a deletion or a clear, the position is brought back into range (0 when empty).
    position = Math.Clamp(position, 0, Math.Max(0, trames.Count - 1));
    // Previews of removed frames are disposed in the same way as the thumbnails.
    foreach (var vieux in apercus.Keys.Where(t => !trames.Contains(t)).ToList())
    {
      apercus[vieux].Dispose();
      apercus.Remove(vieux);
    }
    btnAnnuler.Enabled = historique.Count > 0;
    Montrer();
  }

  /// <summary>
  /// Strip label: index 2 with 100 ms reads "3  ·  100 ms".
  /// </summary>
  private string Libelle(int i)
    => $"{i + 1}  ·  {trames[i].Duree} ms";

  /// <summary>
  /// Only the label texts change; thumbnails and preview stay, because a duration does not alter
  /// the image.
  /// </summary>
  private void MettreAJourLibelles()
  {
    for (int i = 0; i < bande.Items.Count && i < trames.Count; i++)
    {
      bande.Items[i].Text = Libelle(i);
    }
    MettreAJourEtat();
  }

  /// <summary>
  /// Returns the cached thumbnail or builds one. The scale fits the frame in the icon cell without
  /// enlarging it: in a 112 × 84 cell, 640 × 480 gives 0.175, so 112 × 84, while 50 × 40 keeps
  /// scale 1 and is centred.
  /// </summary>
  private Bitmap Miniature(Trame t)
  {
    if (miniatures.TryGetValue(t, out Bitmap? m))
    {
      return m;
    }
    var taille = icones.ImageSize;
    double echelle = Math.Min(1d, Math.Min((double)taille.Width / t.Largeur, (double)taille.Height / t.Hauteur));
    int w = Math.Max(1, (int)(t.Largeur * echelle));
    int h = Math.Max(1, (int)(t.Hauteur * echelle));

    using var mini = Moteur.Miniature(t.Image, w, h);
    m = new Bitmap(taille.Width, taille.Height);
    using var g = Graphics.FromImage(m);

    // Damier derrière l'image (dans le cadre, pas partout).
    var cadre = new Rectangle((taille.Width - w) / 2, (taille.Height - h) / 2, w, h);
    using var gris = new SolidBrush(Color.FromArgb(214, 214, 214));
    g.FillRectangle(Brushes.White, cadre);
    // Checkerboard of 6-pixel cells inside the frame area only. Each 6-pixel row shifts the grey
    // cells by 6 on every other row, grey every 12 pixels, and Min trims the cells at the right
    // and bottom edges.
    for (int y = cadre.Top; y < cadre.Bottom; y += 6)
    {
      for (int x = cadre.Left + ((y - cadre.Top) / 6 % 2) * 6; x < cadre.Right; x += 12)
      {
        g.FillRectangle(gris, x, y, Math.Min(6, cadre.Right - x), Math.Min(6, cadre.Bottom - y));
      }
    }
    // Transparent parts of the thumbnail let the checkerboard show through.
    g.DrawImage(mini, cadre);
    miniatures[t] = m;
    return m;
  }

  // ------------------------------------------------------------ aperçu

  private void ViderApercus()
  {
    // The preview control lets go of its bitmap before the bitmaps are disposed, so it is never
    // left holding a disposed one.
    apercu.Image = null;
    foreach (var m in apercus.Values)
    {
      m.Dispose();
    }
    apercus.Clear();
  }

  private void Montrer()
  {
    if (trames.Count == 0)
    {
      apercu.Image = null;
      MettreAJourEtat();
      return;
    }
    // position may be stale after edits, so it is clamped before indexing.
    position = Math.Clamp(position, 0, trames.Count - 1);
    var t = trames[position];

    if (!apercus.TryGetValue(t, out Bitmap? bmp))
    {
      // The longest side of the preview is capped at 900 pixels: an output of 1800 × 1200 uses
      // 0.5, and 640 × 480 stays at 1 (never enlarged).
      double echelle = Math.Min(1d, 900d / Math.Max(reglages.Largeur, reglages.Hauteur));
      using var composite = Moteur.Composer(t.Image, reglages, echelle);
      bmp = Moteur.EnBitmap(composite);
      apercus[t] = bmp;
    }

    // The real output size is passed separately from the bitmap, which may be reduced.
    apercu.TailleReelle = new Size(reglages.Largeur, reglages.Hauteur);
    apercu.Image = bmp;
    if (minuterie.Enabled)
    {
      // During playback, the next tick waits for this frame's duration, never less than
      // Moteur.DureeMin.
      minuterie.Interval = Math.Max(Moteur.DureeMin, t.Duree);
    }
    MettreAJourEtat();
  }

  private void Aller(int i)
  {
    if (trames.Count == 0)
    {
      return;
    }
    // Wraps in both directions: with 5 frames, -1 gives ((-1 % 5) + 5) % 5 = 4, and 5 gives 0.
    position = ((i % trames.Count) + trames.Count) % trames.Count;
    // The selection and duration are set under the flag; the strip handler would otherwise stop
    // playback and run a second time.
    remplissage = true;
    bande.SelectedIndices.Clear();
    bande.Items[position].Selected = true;
    bande.Items[position].Focused = true;
    bande.EnsureVisible(position);
    numDuree.Value = Math.Clamp(trames[position].Duree, Moteur.DureeMin, Moteur.DureeMax);
    remplissage = false;
    Montrer();
  }

  private void Lire(bool oui)
  {
    // Playback needs at least two frames; otherwise the request becomes a stop.
    if (oui && trames.Count < 2)
    {
      oui = false;
    }
    if (oui)
    {
      // The first interval comes from the current frame, clamped in case position is stale.
      minuterie.Interval = Math.Max(Moteur.DureeMin, trames[Math.Clamp(position, 0, trames.Count - 1)].Duree);
      minuterie.Start();
    }
    else
    {
      minuterie.Stop();
    }
    btnLire.Text = oui ? "❚❚  " + Localizer.Translate("pause") : "▶  " + Localizer.Translate("lire");
  }

  private void MettreAJourEtat()
  {
    if (!minuterie.Enabled)
    {
      btnLire.Text = "▶  " + Localizer.Translate("lire");
    }

    bool vide = trames.Count == 0;
    foreach (var b in new Control[] { btnDupliquer, btnSupprimer, btnAvant, btnApres })
    {
      // Editing buttons need frames, a selection and no save in progress; the next group needs
      // only frames and no save.
      b.Enabled = !vide && !occupe && bande.SelectedIndices.Count > 0;
    }
    foreach (var b in new Control[] { btnInverser, btnEffacer, btnGif, btnPng, btnWebp, btnImages, btnToutes, btnParSeconde, btnTaillePremiere })
    {
      b.Enabled = !vide && !occupe;
    }
    btnLire.Enabled = btnPrecedente.Enabled = btnSuivante.Enabled = trames.Count > 1;
    btnAnnuler.Enabled = historique.Count > 0 && !occupe;

    lblPosition.Text = vide ? "" : Localizer.Format("position", position + 1, trames.Count);
    // Total duration in seconds: 4 frames of 250 ms give 1000 ms, shown as "1".
    int total = trames.Sum(t => t.Duree);
    lblBande.Text = vide
      ? Localizer.Translate("bande.vide")
      : Localizer.Format("bande", trames.Count, (total / 1000d).ToString("0.##", Localizer.Culture), reglages.Largeur, reglages.Hauteur);

    // While busy, or while the "saved" message and its link are shown, the status text is not
    // replaced by a hint.
    if (!occupe && !lienFichier.Visible)
    {
      lblEtat.Text = vide ? Localizer.Translate("etat.debut") : Localizer.Translate("etat.astuce");
    }
  }

  // ------------------------------------------------------------ enregistrement

  private async Task EnregistrerAsync(Format format)
  {
    if (trames.Count == 0 || occupe)
    {
      return;
    }

    // The extension and the displayed type name come from the format; the GIF name is not
    // translated.
    string extension = format == Format.Gif ? ".gif" : format == Format.Png ? ".png" : ".webp";
    string type = format == Format.Gif ? "GIF" : format == Format.Png ? Localizer.Translate("nom.png") : Localizer.Translate("nom.webp");
    using var dialogue = new SaveFileDialog
    {
      Title = Localizer.Format("enregistrerEn", type),
      Filter = $"{type} (*{extension})|*{extension}",
      DefaultExt = extension,
      FileName = "animation" + extension,
      OverwritePrompt = true
    };
    if (Directory.Exists(reglages.DossierEnregistrer))
    {
      dialogue.InitialDirectory = reglages.DossierEnregistrer;
    }
    if (dialogue.ShowDialog(this) != DialogResult.OK)
    {
      return;
    }
    // The chosen folder is remembered for the next save and for the frame export.
    reglages.DossierEnregistrer = Path.GetDirectoryName(dialogue.FileName);
    reglages.Enregistrer();

    Lire(false);
    Occupe(true);
    lienFichier.Visible = false;
    lblEtat.Text = Localizer.Translate("enregistrement");

    // Progress<int> is created on the UI thread, so its callback updates the bar on that thread.
    var progres = new Progress<int>(p => barre.Value = Math.Clamp(p, 0, 100));
    // The background task gets its own list and the object returned by reglages.Copie(), not the
    // fields the window keeps changing.
    var copie = trames.ToList();
    var copieReglages = reglages.Copie();
    try
    {
      await Task.Run(() => Moteur.Enregistrer(copie, copieReglages, format, dialogue.FileName, progres));
      dernierFichier = dialogue.FileName;
      // Size rounded up to kilobytes: 1500 bytes gives 2.
      long ko = (new FileInfo(dialogue.FileName).Length + 1023) / 1024;
      lblEtat.Text = Localizer.Format("enregistre", Path.GetFileName(dialogue.FileName), ko.ToString("N0", Localizer.Culture));
      lienFichier.Visible = true;
    }
    catch (Exception ex)
    {
      lblEtat.Text = Localizer.Translate("echec");
      MessageBox.Show(this, Localizer.Translate("echec") + Environment.NewLine + Environment.NewLine + ex.Message, "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    finally
    {
      // Runs in every case, so the buttons come back after a failure too.
      Occupe(false);
    }
  }

  /// <summary>
  /// Writes one file per frame to the chosen folder, on the UI thread with a wait cursor, using the
  /// live list and settings.
  /// </summary>
  private void EnregistrerImages()
  {
    if (trames.Count == 0 || occupe)
    {
      return;
    }

    using var dossier = new FolderBrowserDialog
    {
      Description = Localizer.Translate("chaqueImage.titre"),
      UseDescriptionForTitle = true
    };
    if (Directory.Exists(reglages.DossierEnregistrer))
    {
      dossier.SelectedPath = reglages.DossierEnregistrer;
    }
    if (dossier.ShowDialog(this) != DialogResult.OK)
    {
      return;
    }

    try
    {
      Cursor = Cursors.WaitCursor;
      int ecrites = Moteur.EnregistrerImages(trames, reglages, dossier.SelectedPath, "image");
      // The link points to the first file matching image-*.png in ordinal order, if the folder
      // holds any.
      dernierFichier = Directory.GetFiles(dossier.SelectedPath, "image-*.png").OrderBy(x => x).FirstOrDefault();
      lblEtat.Text = Localizer.Format("imagesEnregistrees", ecrites, dossier.SelectedPath);
      lienFichier.Visible = dernierFichier is not null;
    }
    catch (Exception ex)
    {
      MessageBox.Show(this, ex.Message, "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    finally
    {
      Cursor = Cursors.Default;
    }
  }

  /// <summary>
  /// Sets the busy flag, shows and resets the progress bar, and turns off adding and pasting;
  /// MettreAJourEtat handles the remaining buttons.
  /// </summary>
  private void Occupe(bool oui)
  {
    occupe = oui;
    barre.Visible = oui;
    barre.Value = 0;
    btnAjouter.Enabled = btnColler.Enabled = !oui;
    MettreAJourEtat();
  }

  // ------------------------------------------------------------ mise à jour

  private async Task ChercherMajAsync(bool montrer)
  {
    // Disabled during the search so a second click cannot start another one.
    btnMaj.Enabled = false;
    if (montrer)
    {
      btnMaj.Text = Localizer.Translate("maj.recherche");
    }
    try
    {
      // null means no newer version is available.
      nouvelleVersion = await miseAJour.ChercherAsync(CancellationToken.None);
      if (montrer && nouvelleVersion is null)
      {
        MessageBox.Show(this, Localizer.Format("maj.aJour", MiseAJour.Actuelle.ToString(3)), "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
    }
    catch
    {
      // Pas de réseau ce jour-là: le bouton reste tel quel; sur demande, on le dit.
      if (montrer)
      {
        MessageBox.Show(this, Localizer.Translate("maj.echec"), "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }
    finally
    {
      // Always re-enables the button and shows either "check" or "install version x.y.z",
      // highlighted when an update exists.
      btnMaj.Enabled = true;
      btnMaj.Text = nouvelleVersion is null ? Localizer.Translate("bouton.majs") : Localizer.Format("maj.installer", nouvelleVersion.Version.ToString(3));
      if (nouvelleVersion is not null)
      {
        btnMaj.BackColor = Color.FromArgb(255, 226, 160);
      }
    }
  }

  /// <summary>
  /// First click searches if nothing is known yet. Once a version is known, the click either opens
  /// the download page or, after confirmation, downloads and prepares the new executable, swaps it
  /// in and closes the application.
  /// </summary>
  private async Task BoutonMajAsync()
  {
    if (nouvelleVersion is null)
    {
      await ChercherMajAsync(montrer: true);
      if (nouvelleVersion is null)
      {
        return;
      }
    }

    // Without automatic install, the download page opens through the shell.
    if (!MiseAJour.InstallationAutomatique)
    {
      // Hors de Windows, on ne remplace pas le programme soi-même: la page des téléchargements.
      try
      {
        Process.Start(new ProcessStartInfo(MiseAJour.PageTelechargement) { UseShellExecute = true });
      }
      catch
      {
        // Pas de navigateur: le bouton reste tel quel.
      }
      return;
    }

    var question = MessageBox.Show(this, Localizer.Format("maj.question", nouvelleVersion.Version.ToString(3)),
                                   "Animation Facile", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
    if (question != DialogResult.Yes)
    {
      return;
    }

    btnMaj.Enabled = false;
    var avancement = new Progress<int>(p => btnMaj.Text = Localizer.Format("maj.telechargement", p));
    try
    {
      // A local copy of the field is captured by the background task.
      var v = nouvelleVersion;
      string nouvelExe = await Task.Run(() => MiseAJour.PreparerAsync(v, Reglages.DossierDonnees, avancement, CancellationToken.None));
      // Settings are saved before the replacement, because Application.Exit follows right after.
      reglages.Enregistrer();
      MiseAJour.RemplacerEtRelancer(nouvelExe);
      Application.Exit();
    }
    catch
    {
      // On failure, the button offers the install again and a warning is shown.
      btnMaj.Enabled = true;
      btnMaj.Text = Localizer.Format("maj.installer", nouvelleVersion.Version.ToString(3));
      MessageBox.Show(this, Localizer.Translate("maj.echec"), "Animation Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
  }

  // ------------------------------------------------------------ essais

  /// <summary>Pour vérifier depuis l'extérieur que l'application marche,
  /// sans cliquer au hasard dans l'interface.</summary>
  public void EssaiAjouter(IEnumerable<string> fichiers, params int[] choisir)
  {
    // Files are appended at the end; the selection is then set under the flag and indices past the
    // last item are ignored.
    AjouterFichiers(fichiers, trames.Count);
    remplissage = true;
    bande.SelectedIndices.Clear();
    foreach (var i in choisir)
    {
      if (i < bande.Items.Count)
      {
        bande.Items[i].Selected = true;
      }
    }
    remplissage = false;
    if (choisir.Length > 0)
    {
      position = choisir[0];
    }
    Montrer();
  }

  /// <summary>Fait passer chaque bouton sur une petite séquence et vérifie ce
  /// que la bande devient. Un clic direct est traité comme un vrai clic.</summary>
  public string EssaiBoutons(string dossierImages)
  {
    var sb = new System.Text.StringBuilder();
    // Frame names with "image" removed, joined by spaces, for comparison with the expected
    // sequences.
    string Suite()
      => string.Join(" ", trames.Select(t => t.Nom.Replace("image", "")));
    void AttendreBande(string quoi, string attendu)
    {
      // Each line starts with OK or FAUTE, then the step and the current sequence, plus the
      // expected one when they differ.
      bool ok = Suite() == attendu;
      sb.AppendLine($"{(ok ? "OK   " : "FAUTE")} {quoi,-22} {Suite()}" + (ok ? "" : $"   (attendu {attendu})"));
    }
    // Selects without the flag, so the strip handler runs as it does for a user click.
    void Choisir(params int[] i)
    {
      bande.SelectedIndices.Clear();
      foreach (var x in i)
      {
        bande.Items[x].Selected = true;
      }
    }

    // The first five files of the folder in OrdreNaturel order.
    EssaiAjouter(Directory.GetFiles(dossierImages).OrderBy(x => x, new OrdreNaturel()).Take(5));
    AttendreBande("ajout", "1 2 3 4 5");

    Choisir(0);
    btnApres.PerformClick();
    AttendreBande("après", "2 1 3 4 5");

    Choisir(1, 2);
    btnAvant.PerformClick();
    AttendreBande("avant (2 images)", "1 3 2 4 5");

    // Two undos walk back through the "avant" and "après" moves in turn.
    btnAnnuler.PerformClick();
    AttendreBande("annuler", "2 1 3 4 5");
    btnAnnuler.PerformClick();
    AttendreBande("annuler encore", "1 2 3 4 5");

    Choisir(4);
    btnSupprimer.PerformClick();
    AttendreBande("supprimer", "1 2 3 4");

    Choisir(1);
    btnDupliquer.PerformClick();
    AttendreBande("dupliquer", "1 2 2 3 4");

    Choisir(0);
    btnInverser.PerformClick();
    AttendreBande("inverser tout", "4 3 2 2 1");

    // Durées et images par seconde
    Choisir(0, 1);
    // With frames 0 and 1 selected, the numDuree handler sets only those two to 250.
    numDuree.Value = 250;
    sb.AppendLine($"{(trames[0].Duree == 250 && trames[1].Duree == 250 && trames[2].Duree == 100 ? "OK   " : "FAUTE")} durée de 2 images      {string.Join(" ", trames.Select(t => t.Duree))}");
    numParSeconde.Value = 25;
    btnParSeconde.PerformClick();
    sb.AppendLine($"{(trames.All(t => t.Duree == 40) ? "OK   " : "FAUTE")} 25 images/seconde      {string.Join(" ", trames.Select(t => t.Duree))}");
    // A single undo reverts the whole per-second change, because btnParSeconde pushes only one
    // snapshot.
    btnAnnuler.PerformClick();
    sb.AppendLine($"{(trames[0].Duree == 250 && trames[2].Duree == 100 ? "OK   " : "FAUTE")} annuler la durée       {string.Join(" ", trames.Select(t => t.Duree))}");

    // Lecture et taille
    Lire(true);
    sb.AppendLine($"{(minuterie.Enabled ? "OK   " : "FAUTE")} lecture en marche");
    Lire(false);

    chkProportions.Checked = true;
    numLargeur.Value = 400;
    sb.AppendLine($"{(reglages.Hauteur == 300 ? "OK   " : "FAUTE")} proportions            {reglages.Largeur}x{reglages.Hauteur}");
    // The preview must have been rebuilt at the new width once ReglageChange cleared the cache.
    sb.AppendLine($"{(apercu.Image is not null && apercu.Image.Width == 400 ? "OK   " : "FAUTE")} aperçu refait          {apercu.Image?.Width}x{apercu.Image?.Height}");

    return sb.ToString();
  }
}
