/*
 * Holds the interface texts for eight languages in one table and serves one language at a time.
 * Choisir sets the shared language index and the matching culture. Translate and Format read that
 * index to pick one entry from each text's array, falling back to French, and Format also uses the
 * culture to render numbers and dates inside placeholders. Verifier walks the whole table and
 * writes a report of arrays with the wrong length, empty entries, or placeholder sets that differ
 * from French, and returns the fault count. Until Choisir runs, the state is French with the fr-CA
 * culture.
 */
using System.Collections.Generic;
using System.Linq;

namespace AnimationFacile;

/// <summary>
/// Langues de l'interface.
/// <remarks>
/// Les textes vivent dans un seul dictionnaire : 8 valeurs par texte, dans
/// l'ordre de <see cref="Langues"/>. Une traduction manquante retombe sur
/// le français ; « Verifier » vérifie que chaque ligne contient autant de
/// textes que de langues et les mêmes marqueurs {0} dans chaque langue.
/// </remarks>
/// </summary>
public static class Localizer
{
   /// <summary>
   /// The position of each language is the contract for the whole class. Entry k here matches entry
   /// k of every array in Textes. Index 0 (French) is the fallback in Translate and the reference
   /// in Verifier, and index 1 (English) is the fallback in Choisir. Inserting or reordering
   /// languages means reordering every text array to match. The Nom values are names written in
   /// their own language, not keys into Textes.
   /// </summary>
   public static readonly (string Code, string Nom)[] Langues = new (string, string)[]
   {
      ("fr", "Français"),
      ("en", "English"),
      ("es", "Español"),
      ("de", "Deutsch"),
      ("it", "Italiano"),
      ("pt", "Português"),
      ("ja", "日本語"),
      ("zh", "中文（简体）"),
   };

   /// <summary>Culture des dates et des nombres, par langue.</summary>
   public static System.Globalization.CultureInfo Culture
   {
      // Reading is public, and callers pass this to string.Format through the Format method.
      get;
      // Only Choisir assigns it, so the culture always moves together with indice. The initial
      // fr-CA value matches indice starting at 0 (French).
      private set;
   } = System.Globalization.CultureInfo.GetCultureInfo("fr-CA");

   /// <summary>
   /// Index of the chosen language, used both in Langues and in every array in Textes. It starts at
   /// 0 (French), and Choisir only ever sets it to a FindIndex result or to 1, so it stays within 0
   /// to 7. It is shared static state for every caller in the process.
   /// </summary>
   private static int indice;

   /// <summary>Code de la langue choisie (<c>fr</c>, <c>en</c>, <c>es</c>, <c>de</c>, <c>it</c>, <c>pt</c>, <c>ja</c> ou <c>zh</c>).</summary>
   public static string Code => Langues[indice].Code;

   /// <summary>
   /// Choisit la langue de l'interface et la culture qui va avec.
   /// </summary>
   public static void Choisir(string code)
   {
      // Code vide : la langue du système ; code inconnu : l'anglais.
      if (string.IsNullOrWhiteSpace(code))
      {
         // A null or blank code becomes the two-letter code of the user's interface culture. For
         // example, pt-PT gives "pt", and the formatting culture then becomes pt-BR. The invariant
         // culture gives "iv", which matches nothing and ends on English.
         code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
      }
      // The match uses ordinal string equality, so it is case-sensitive: "en" is found at index 1,
      // but "EN" or "en-US" gives -1 and falls back to English.
      int trouve = System.Array.FindIndex(Langues, l => l.Code == code);
      // The fallback value 1 is English only because of its place in Langues. Example: "ko" gives
      // -1, so indice becomes 1, Code becomes "en", and the switch below picks
      // GetCultureInfo("en").
      indice = trouve >= 0 ? trouve : 1; // inconnue : l'anglais

      // convertir le code de la langue en une culture : la langue, avec son pays
      Culture = Code switch
      {
         "fr" => System.Globalization.CultureInfo.GetCultureInfo("fr-CA"),
         "zh" => System.Globalization.CultureInfo.GetCultureInfo("zh-CN"),
         "pt" => System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
         _ => System.Globalization.CultureInfo.GetCultureInfo(Code)
      };
   }

   /// <summary>
   /// Each key maps to one array of eight strings in Langues order. Translate tolerates short
   /// arrays or empty entries by using the French entry, while Verifier reports them. The indexer
   /// form of the initializer assigns entries, so a repeated key would silently keep the last array
   /// instead of throwing. Keys are matched with the default case-sensitive comparer. Placeholders
   /// such as {0} are filled by Format, and Verifier only recognizes the single-digit form {0} to
   /// {9}.
   /// </summary>
   private static readonly System.Collections.Generic.Dictionary<string, string[]> Textes = new()
   {
      // --- Boutons ---
      ["ajouter"] = new[] { "Ajouter des images…", "Add images…", "Añadir imágenes…", "Bilder hinzufügen…", "Aggiungi immagini…", "Adicionar imagens…", "画像を追加…", "添加图片…" },
      ["coller"] = new[] { "Coller", "Paste", "Pegar", "Einfügen", "Incolla", "Colar", "貼り付け", "粘贴" },
      ["dupliquer"] = new[] { "Dupliquer", "Duplicate", "Duplicar", "Duplizieren", "Duplica", "Duplicar", "複製", "复制" },
      ["supprimer"] = new[] { "Supprimer", "Delete", "Eliminar", "Löschen", "Elimina", "Excluir", "削除", "删除" },
      ["avant"] = new[] { "Avant", "Earlier", "Antes", "Früher", "Prima", "Antes", "前へ", "前移" },
      ["apres"] = new[] { "Après", "Later", "Después", "Später", "Dopo", "Depois", "後へ", "后移" },
      ["inverser"] = new[] { "Inverser l'ordre", "Reverse order", "Invertir el orden", "Reihenfolge umkehren", "Inverti l'ordine", "Inverter a ordem", "順番を逆にする", "倒序" },
      ["annuler"] = new[] { "Annuler", "Undo", "Deshacer", "Rückgängig", "Annulla", "Desfazer", "元に戻す", "撤销" },
      ["effacer"] = new[] { "Tout effacer", "Clear all", "Borrar todo", "Alles löschen", "Cancella tutto", "Limpar tudo", "すべて消去", "全部清除" },
      ["selectTout"] = new[] { "Tout sélectionner", "Select all", "Seleccionar todo", "Alles auswählen", "Seleziona tutto", "Selecionar tudo", "すべて選択", "全选" },
      // --- Info-bulles ---
      ["info.ajouter"] = new[]
      {
         "Ajoute des images (PNG, JPG, GIF, WebP…). Un GIF ou un WebP animé donne toutes ses images. Vous pouvez aussi glisser des fichiers ou un dossier dans la fenêtre.",
         "Adds images (PNG, JPG, GIF, WebP…). An animated GIF or WebP brings in all of its frames. You can also drag files or a folder into the window.",
         "Añade imágenes (PNG, JPG, GIF, WebP…). Un GIF o WebP animado aporta todos sus fotogramas. También puede arrastrar archivos o una carpeta a la ventana.",
         "Fügt Bilder hinzu (PNG, JPG, GIF, WebP…). Ein animiertes GIF oder WebP bringt alle seine Einzelbilder mit. Sie können auch Dateien oder einen Ordner ins Fenster ziehen.",
         "Aggiunge immagini (PNG, JPG, GIF, WebP…). Una GIF o WebP animata porta tutti i suoi fotogrammi. Puoi anche trascinare file o una cartella nella finestra.",
         "Adiciona imagens (PNG, JPG, GIF, WebP…). Um GIF ou WebP animado traz todos os seus quadros. Você também pode arrastar arquivos ou uma pasta para a janela.",
         "画像を追加します（PNG、JPG、GIF、WebP など）。アニメーション GIF や WebP はすべてのコマが読み込まれます。ファイルやフォルダーをウィンドウにドラッグすることもできます。",
         "添加图片（PNG、JPG、GIF、WebP…）。动态 GIF 或 WebP 会导入全部帧。也可以把文件或文件夹拖到窗口中。"
      },
      ["info.coller"] = new[]
      {
         "Colle une image copiée (Ctrl+V), par exemple une capture d'écran.",
         "Pastes a copied image (Ctrl+V), for example a screenshot.",
         "Pega una imagen copiada (Ctrl+V), por ejemplo una captura de pantalla.",
         "Fügt ein kopiertes Bild ein (Strg+V), zum Beispiel einen Screenshot.",
         "Incolla un'immagine copiata (Ctrl+V), per esempio uno screenshot.",
         "Cola uma imagem copiada (Ctrl+V), por exemplo uma captura de tela.",
         "コピーした画像を貼り付けます（Ctrl+V）。スクリーンショットなど。",
         "粘贴已复制的图片（Ctrl+V），例如截图。"
      },
      ["info.annuler"] = new[]
      {
         "Défait le dernier changement (Ctrl+Z).",
         "Undoes the last change (Ctrl+Z).",
         "Deshace el último cambio (Ctrl+Z).",
         "Macht die letzte Änderung rückgängig (Strg+Z).",
         "Annulla l'ultima modifica (Ctrl+Z).",
         "Desfaz a última alteração (Ctrl+Z).",
         "最後の変更を元に戻します（Ctrl+Z）。",
         "撤销上一次更改（Ctrl+Z）。"
      },
      ["info.langue"] = new[] { "Langue du programme", "Program language", "Idioma del programa", "Sprache des Programms", "Lingua del programma", "Idioma do programa", "表示言語", "界面语言" },
      // --- Vide ---
      ["vide"] = new[]
      {
         "Ajoutez des images pour commencer :\nbouton « Ajouter des images… », ou glissez-les ici.",
         "Add images to begin:\nuse \"Add images…\" or drag them here.",
         "Añada imágenes para empezar:\nbotón «Añadir imágenes…» o arrástrelas aquí.",
         "Fügen Sie Bilder hinzu, um zu beginnen:\n„Bilder hinzufügen…“ oder hierher ziehen.",
         "Aggiungi immagini per iniziare:\npulsante «Aggiungi immagini…» o trascinale qui.",
         "Adicione imagens para começar:\nbotão “Adicionar imagens…” ou arraste-as aqui.",
         "まず画像を追加してください：\n「画像を追加…」を押すか、ここにドラッグします。",
         "先添加图片：\n点击“添加图片…”或拖到这里。"
      },
      // --- Lecture ---
      ["lire"] = new[] { "Lire", "Play", "Reproducir", "Abspielen", "Riproduci", "Reproduzir", "再生", "播放" },
      ["pause"] = new[] { "Pause", "Pause", "Pausa", "Pause", "Pausa", "Pausar", "一時停止", "暂停" },
      ["position"] = new[]
      {
         "Image {0} sur {1}",
         "Frame {0} of {1}",
         "Fotograma {0} de {1}",
         "Bild {0} von {1}",
         "Fotogramma {0} di {1}",
         "Quadro {0} de {1}",
         "{1} コマ中 {0} コマ目",
         "第 {0} 帧，共 {1} 帧"
      },
      ["bande"] = new[]
      {
         "{0} images  ·  {1} s en tout  ·  {2} × {3} pixels  —  glissez une image pour la changer de place",
         "{0} frames  ·  {1} s in total  ·  {2} × {3} pixels  —  drag a frame to move it",
         "{0} fotogramas  ·  {1} s en total  ·  {2} × {3} píxeles  —  arrastre un fotograma para moverlo",
         "{0} Bilder  ·  {1} s insgesamt  ·  {2} × {3} Pixel  —  ziehen Sie ein Bild, um es zu verschieben",
         "{0} fotogrammi  ·  {1} s in tutto  ·  {2} × {3} pixel  —  trascina un fotogramma per spostarlo",
         "{0} quadros  ·  {1} s no total  ·  {2} × {3} pixels  —  arraste um quadro para movê-lo",
         "{0} コマ  ·  合計 {1} 秒  ·  {2} × {3} ピクセル  —  コマをドラッグして移動",
         "{0} 帧  ·  共 {1} 秒  ·  {2} × {3} 像素  —  拖动帧可调整位置"
      },
      ["bande.vide"] = new[]
      {
         "Les images de l'animation apparaîtront ici, dans l'ordre.",
         "The animation's frames will appear here, in order.",
         "Los fotogramas de la animación aparecerán aquí, en orden.",
         "Die Bilder der Animation erscheinen hier, in der richtigen Reihenfolge.",
         "I fotogrammi dell'animazione appariranno qui, in ordine.",
         "Os quadros da animação aparecerão aqui, em ordem.",
         "アニメーションのコマがここに順番に表示されます。",
         "动画的各帧会按顺序显示在这里。"
      },
      ["etat.debut"] = new[] { "Prêt.", "Ready.", "Listo.", "Bereit.", "Pronto.", "Pronto.", "準備完了。", "就绪。" },
      ["etat.astuce"] = new[]
      {
         "Astuce : Ctrl+clic pour choisir plusieurs images et leur donner la même durée. Espace = lire ou arrêter.",
         "Tip: Ctrl+click to pick several frames and give them the same duration. Space = play or stop.",
         "Consejo: Ctrl+clic para elegir varios fotogramas y darles la misma duración. Espacio = reproducir o parar.",
         "Tipp: Strg+Klick, um mehrere Bilder auszuwählen und ihnen dieselbe Dauer zu geben. Leertaste = abspielen oder anhalten.",
         "Suggerimento: Ctrl+clic per scegliere più fotogrammi e dare loro la stessa durata. Spazio = riproduci o ferma.",
         "Dica: Ctrl+clique para escolher vários quadros e dar a eles a mesma duração. Espaço = reproduzir ou parar.",
         "ヒント：Ctrl+クリックで複数のコマを選び、同じ表示時間にできます。スペース＝再生／停止。",
         "提示：按住 Ctrl 单击可选择多帧并设为相同时长。空格键 = 播放或停止。"
      },
      // --- Durée des images ---
      ["grp.image"] = new[] { "Durée des images", "Frame duration", "Duración de los fotogramas", "Bilddauer", "Durata dei fotogrammi", "Duração dos quadros", "コマの表示時間", "帧时长" },
      ["duree"] = new[] { "Images choisies (ms) :", "Selected frames (ms):", "Fotogramas elegidos (ms):", "Ausgewählte Bilder (ms):", "Fotogrammi scelti (ms):", "Quadros escolhidos (ms):", "選択したコマ（ミリ秒）：", "所选帧（毫秒）：" },
      ["toutes"] = new[] { "Mettre cette durée à toutes", "Use this duration for all", "Usar esta duración para todos", "Diese Dauer für alle", "Usa questa durata per tutti", "Usar esta duração em todos", "すべてのコマに適用", "全部使用此时长" },
      ["parSeconde"] = new[] { "Ou images par seconde :", "Or frames per second:", "O fotogramas por segundo:", "Oder Bilder pro Sekunde:", "O fotogrammi al secondo:", "Ou quadros por segundo:", "または毎秒コマ数：", "或每秒帧数：" },
      ["appliquer"] = new[] { "Appliquer", "Apply", "Aplicar", "Anwenden", "Applica", "Aplicar", "適用", "应用" },
      // --- Taille de l'animation ---
      ["grp.taille"] = new[] { "Taille de l'animation", "Animation size", "Tamaño de la animación", "Größe der Animation", "Dimensioni dell'animazione", "Tamanho da animação", "アニメーションのサイズ", "动画尺寸" },
      ["largeur"] = new[] { "Largeur", "Width", "Ancho", "Breite", "Larghezza", "Largura", "幅", "宽" },
      ["hauteur"] = new[] { "Hauteur", "Height", "Alto", "Höhe", "Altezza", "Altura", "高さ", "高" },
      ["proportions"] = new[] { "Garder les proportions", "Keep proportions", "Mantener proporciones", "Seitenverhältnis beibehalten", "Mantieni le proporzioni", "Manter proporções", "縦横比を保つ", "保持比例" },
      ["taillePremiere"] = new[] { "Prendre la taille de la 1re image", "Use the size of the 1st frame", "Usar el tamaño del 1.er fotograma", "Größe des 1. Bildes übernehmen", "Usa la dimensione del 1º fotogramma", "Usar o tamanho do 1º quadro", "1 コマ目のサイズにする", "使用第 1 帧的尺寸" },
      ["placement"] = new[] { "Images d'une autre taille :", "Frames of another size:", "Fotogramas de otro tamaño:", "Bilder mit anderer Größe:", "Fotogrammi di altre dimensioni:", "Quadros de outro tamanho:", "サイズが違うコマ：", "尺寸不同的帧：" },
      ["pl.ajuster"] = new[] { "Ajuster (toute l'image se voit)", "Fit (whole image visible)", "Ajustar (se ve toda la imagen)", "Einpassen (ganzes Bild sichtbar)", "Adatta (immagine intera visibile)", "Ajustar (imagem inteira visível)", "全体を収める", "适应（完整显示）" },
      ["pl.remplir"] = new[] { "Remplir (les bords sont coupés)", "Fill (edges are cropped)", "Rellenar (se recortan los bordes)", "Füllen (Ränder werden abgeschnitten)", "Riempi (i bordi vengono tagliati)", "Preencher (bordas cortadas)", "全面に広げる（端を切る）", "填充（裁掉边缘）" },
      ["pl.etirer"] = new[] { "Étirer (peut déformer)", "Stretch (may distort)", "Estirar (puede deformar)", "Strecken (kann verzerren)", "Allunga (può deformare)", "Esticar (pode distorcer)", "引き伸ばす（ゆがむ場合あり）", "拉伸（可能变形）" },
      ["pl.centrer"] = new[] { "Centrer sans changer la taille", "Center without resizing", "Centrar sin cambiar el tamaño", "Zentrieren ohne Größenänderung", "Centra senza ridimensionare", "Centralizar sem redimensionar", "サイズを変えず中央に置く", "居中，不缩放" },
      ["info.placement"] = new[]
      {
         "Ce qui arrive aux images qui n'ont pas la même taille que l'animation.",
         "What happens to frames that are not the same size as the animation.",
         "Qué pasa con los fotogramas que no tienen el mismo tamaño que la animación.",
         "Was mit Bildern passiert, die nicht die Größe der Animation haben.",
         "Cosa succede ai fotogrammi che non hanno le stesse dimensioni dell'animazione.",
         "O que acontece com os quadros que não têm o mesmo tamanho da animação.",
         "アニメーションとサイズが違うコマの扱い方です。",
         "与动画尺寸不同的帧如何处理。"
      },
      // --- Fond ---
      ["grp.fond"] = new[] { "Fond", "Background", "Fondo", "Hintergrund", "Sfondo", "Fundo", "背景", "背景" },
      ["transparent"] = new[] { "Transparent", "Transparent", "Transparente", "Transparent", "Trasparente", "Transparente", "透明", "透明" },
      ["couleur"] = new[] { "Couleur du fond…", "Background color…", "Color de fondo…", "Hintergrundfarbe…", "Colore di sfondo…", "Cor do fundo…", "背景色…", "背景颜色…" },
      // --- Lecture (réglage) ---
      ["grp.lecture"] = new[] { "Lecture", "Playback", "Reproducción", "Wiedergabe", "Riproduzione", "Reprodução", "再生", "播放" },
      ["lectures"] = new[] { "Jouer l'animation :", "Play the animation:", "Reproducir la animación:", "Animation abspielen:", "Riproduci l'animazione:", "Reproduzir a animação:", "再生回数：", "播放次数：" },
      ["sansFin"] = new[] { "Sans fin", "Forever", "Sin fin", "Endlos", "All'infinito", "Sem parar", "無限に繰り返す", "无限循环" },
      ["fois"] = new[] { "{0} fois", "{0} time(s)", "{0} vez/veces", "{0}-mal", "{0} volta/e", "{0} vez(es)", "{0} 回", "{0} 次" },
      // --- Enregistrer ---
      ["grp.enregistrer"] = new[] { "Enregistrer", "Save", "Guardar", "Speichern", "Salva", "Salvar", "保存", "保存" },
      ["gif"] = new[] { "GIF  (256 couleurs)", "GIF  (256 colors)", "GIF  (256 colores)", "GIF  (256 Farben)", "GIF  (256 colori)", "GIF  (256 cores)", "GIF（256 色）", "GIF（256 色）" },
      ["png"] = new[] { "PNG animé  (millions de couleurs)", "Animated PNG  (millions of colors)", "PNG animado  (millones de colores)", "Animiertes PNG  (Millionen Farben)", "PNG animato  (milioni di colori)", "PNG animado  (milhões de cores)", "アニメ PNG（フルカラー）", "动态 PNG（全彩）" },
      ["webp"] = new[] { "WebP animé  (millions de couleurs)", "Animated WebP  (millions of colors)", "WebP animado  (millones de colores)", "Animiertes WebP  (Millionen Farben)", "WebP animato  (milioni di colori)", "WebP animado  (milhões de cores)", "アニメ WebP（フルカラー）", "动态 WebP（全彩）" },
      ["tramage"] = new[] { "Tramage (dégradés plus doux)", "Dithering (smoother gradients)", "Tramado (degradados más suaves)", "Dithering (weichere Verläufe)", "Retinatura (sfumature più morbide)", "Pontilhado (degradês mais suaves)", "ディザリング（グラデーションが滑らか）", "抖动（渐变更平滑）" },
      ["sansPerte"] = new[] { "Sans perte (qualité parfaite)", "Lossless (perfect quality)", "Sin pérdida (calidad perfecta)", "Verlustfrei (perfekte Qualität)", "Senza perdita (qualità perfetta)", "Sem perda (qualidade perfeita)", "ロスレス（画質そのまま）", "无损（完美画质）" },
      ["qualite"] = new[] { "Qualité :", "Quality:", "Calidad:", "Qualität:", "Qualità:", "Qualidade:", "画質：", "质量：" },
      ["chaqueImage"] = new[] { "Chaque image en PNG…", "Each frame as PNG…", "Cada fotograma en PNG…", "Jedes Bild als PNG…", "Ogni fotogramma in PNG…", "Cada quadro em PNG…", "コマごとに PNG で保存…", "每帧另存为 PNG…" },
      ["chaqueImage.titre"] = new[] { "Dossier où mettre les images (image-001.png, image-002.png…)", "Folder for the frames (image-001.png, image-002.png…)", "Carpeta para los fotogramas (image-001.png, image-002.png…)", "Ordner für die Bilder (image-001.png, image-002.png…)", "Cartella per i fotogrammi (image-001.png, image-002.png…)", "Pasta para os quadros (image-001.png, image-002.png…)", "コマを保存するフォルダー（image-001.png、image-002.png…）", "保存各帧的文件夹（image-001.png、image-002.png…）" },
      ["info.gif"] = new[]
      {
         "Le format qui marche partout (courriels, forums, réseaux). 256 couleurs par image, transparence tout ou rien.",
         "The format that works everywhere (email, forums, social media). 256 colors per frame, on/off transparency.",
         "El formato que funciona en todas partes (correo, foros, redes). 256 colores por fotograma, transparencia total o nula.",
         "Das Format, das überall funktioniert (E-Mail, Foren, soziale Netzwerke). 256 Farben pro Bild, Transparenz nur ganz oder gar nicht.",
         "Il formato che funziona ovunque (email, forum, social). 256 colori per fotogramma, trasparenza tutto o niente.",
         "O formato que funciona em todo lugar (e-mail, fóruns, redes). 256 cores por quadro, transparência total ou nenhuma.",
         "どこでも使える形式（メール、掲示板、SNS）。1 コマ 256 色、透明はオンかオフのみ。",
         "到处都能用的格式（邮件、论坛、社交网络）。每帧 256 色，透明只有全透或不透。"
      },
      ["info.png"] = new[]
      {
         "Toutes les couleurs (24 bits) et la vraie transparence douce. Fichier plus gros. S'ouvre dans les navigateurs récents.",
         "All colors (24-bit) and real soft transparency. Bigger file. Opens in modern browsers.",
         "Todos los colores (24 bits) y transparencia suave real. Archivo más grande. Se abre en navegadores recientes.",
         "Alle Farben (24 Bit) und echte weiche Transparenz. Größere Datei. Öffnet sich in aktuellen Browsern.",
         "Tutti i colori (24 bit) e vera trasparenza morbida. File più grande. Si apre nei browser recenti.",
         "Todas as cores (24 bits) e transparência suave de verdade. Arquivo maior. Abre em navegadores recentes.",
         "フルカラー（24 ビット）と滑らかな透明。ファイルは大きめ。最近のブラウザーで開けます。",
         "全彩（24 位）和真正的柔和透明。文件较大。可在新版浏览器中打开。"
      },
      ["info.webp"] = new[]
      {
         "Toutes les couleurs (24 bits), transparence douce, fichier souvent le plus petit. Idéal pour un site web.",
         "All colors (24-bit), soft transparency, usually the smallest file. Ideal for websites.",
         "Todos los colores (24 bits), transparencia suave, a menudo el archivo más pequeño. Ideal para sitios web.",
         "Alle Farben (24 Bit), weiche Transparenz, oft die kleinste Datei. Ideal für Websites.",
         "Tutti i colori (24 bit), trasparenza morbida, spesso il file più piccolo. Ideale per i siti web.",
         "Todas as cores (24 bits), transparência suave, geralmente o menor arquivo. Ideal para sites.",
         "フルカラー（24 ビット）、滑らかな透明、たいていいちばん小さいファイル。ウェブサイトに最適。",
         "全彩（24 位）、柔和透明，文件通常最小。最适合网站。"
      },
      ["info.tramage"] = new[]
      {
         "Mélange les 256 couleurs du GIF pour imiter les dégradés. À décocher pour les dessins aux couleurs franches.",
         "Mixes the GIF's 256 colors to imitate gradients. Uncheck for drawings with flat colors.",
         "Mezcla los 256 colores del GIF para imitar degradados. Desmárquelo para dibujos con colores planos.",
         "Mischt die 256 GIF-Farben, um Verläufe nachzuahmen. Für Zeichnungen mit flachen Farben abwählen.",
         "Mescola i 256 colori della GIF per imitare le sfumature. Deselezionalo per disegni a tinta unita.",
         "Mistura as 256 cores do GIF para imitar degradês. Desmarque para desenhos com cores chapadas.",
         "GIF の 256 色を混ぜてグラデーションに見せます。ベタ塗りの絵ではオフにしてください。",
         "混合 GIF 的 256 种颜色来模拟渐变。纯色绘画请取消勾选。"
      },
      ["info.sansPerte"] = new[]
      {
         "Coché : chaque pixel est gardé tel quel. Décoché : fichier bien plus petit, avec la qualité choisie.",
         "Checked: every pixel is kept as is. Unchecked: much smaller file, at the chosen quality.",
         "Marcado: cada píxel se conserva tal cual. Desmarcado: archivo mucho más pequeño, con la calidad elegida.",
         "Aktiviert: jedes Pixel bleibt, wie es ist. Deaktiviert: viel kleinere Datei in der gewählten Qualität.",
         "Selezionato: ogni pixel resta com'è. Deselezionato: file molto più piccolo, con la qualità scelta.",
         "Marcado: cada pixel fica como está. Desmarcado: arquivo bem menor, com a qualidade escolhida.",
         "オン：ピクセルをそのまま保ちます。オフ：選んだ画質でずっと小さいファイルになります。",
         "勾选：每个像素保持原样。不勾选：按所选质量生成小得多的文件。"
      },
      ["nom.png"] = new[] { "PNG animé", "Animated PNG", "PNG animado", "Animiertes PNG", "PNG animato", "PNG animado", "アニメ PNG", "动态 PNG" },
      ["nom.webp"] = new[] { "WebP animé", "Animated WebP", "WebP animado", "Animiertes WebP", "WebP animato", "WebP animado", "アニメ WebP", "动态 WebP" },
      ["enregistrerEn"] = new[] { "Enregistrer en {0}", "Save as {0}", "Guardar como {0}", "Als {0} speichern", "Salva come {0}", "Salvar como {0}", "{0} で保存", "保存为 {0}" },
      ["enregistrement"] = new[] { "Enregistrement…", "Saving…", "Guardando…", "Speichern…", "Salvataggio…", "Salvando…", "保存中…", "正在保存…" },
      ["enregistre"] = new[] { "Enregistré : {0}  ({1} Ko)", "Saved: {0}  ({1} KB)", "Guardado: {0}  ({1} KB)", "Gespeichert: {0}  ({1} KB)", "Salvato: {0}  ({1} KB)", "Salvo: {0}  ({1} KB)", "保存しました：{0}（{1} KB）", "已保存：{0}（{1} KB）" },
      ["imagesEnregistrees"] = new[] { "{0} images enregistrées dans {1}", "{0} frames saved in {1}", "{0} fotogramas guardados en {1}", "{0} Bilder gespeichert in {1}", "{0} fotogrammi salvati in {1}", "{0} quadros salvos em {1}", "{0} コマを {1} に保存しました", "已将 {0} 帧保存到 {1}" },
      ["afficherFichier"] = new[] { "Afficher le fichier", "Show the file", "Mostrar el archivo", "Datei anzeigen", "Mostra il file", "Mostrar o arquivo", "ファイルを表示", "显示文件" },
      ["echec"] = new[] { "L'animation n'a pas pu être enregistrée.", "The animation couldn't be saved.", "No se pudo guardar la animación.", "Die Animation konnte nicht gespeichert werden.", "Impossibile salvare l'animazione.", "Não foi possível salvar a animação.", "アニメーションを保存できませんでした。", "无法保存动画。" },
      // --- Boîtes de dialogue ---
      ["filtre.images"] = new[] { "Images", "Images", "Imágenes", "Bilder", "Immagini", "Imagens", "画像", "图片" },
      ["filtre.tous"] = new[] { "Tous les fichiers", "All files", "Todos los archivos", "Alle Dateien", "Tutti i file", "Todos os arquivos", "すべてのファイル", "所有文件" },
      ["illisibles"] = new[] { "Ces fichiers n'ont pas pu être ouverts :", "These files couldn't be opened:", "No se pudieron abrir estos archivos:", "Diese Dateien konnten nicht geöffnet werden:", "Impossibile aprire questi file:", "Não foi possível abrir estes arquivos:", "次のファイルを開けませんでした：", "无法打开以下文件：" },
      ["rienColler"] = new[] { "Rien à coller : copiez d'abord une image.", "Nothing to paste: copy an image first.", "Nada que pegar: copie primero una imagen.", "Nichts zum Einfügen: Kopieren Sie zuerst ein Bild.", "Niente da incollare: copia prima un'immagine.", "Nada para colar: copie uma imagem primeiro.", "貼り付けるものがありません。先に画像をコピーしてください。", "没有可粘贴的内容：请先复制图片。" },
      ["collee"] = new[] { "Image collée", "Pasted image", "Imagen pegada", "Eingefügtes Bild", "Immagine incollata", "Imagem colada", "貼り付けた画像", "粘贴的图片" },
      ["annule"] = new[] { "Dernier changement défait.", "Last change undone.", "Último cambio deshecho.", "Letzte Änderung rückgängig gemacht.", "Ultima modifica annullata.", "Última alteração desfeita.", "最後の変更を元に戻しました。", "已撤销上一次更改。" },
      ["effacer.question"] = new[] { "Enlever toutes les images de l'animation ? (Annuler peut les remettre.)", "Remove all frames from the animation? (Undo can bring them back.)", "¿Quitar todos los fotogramas de la animación? (Deshacer puede recuperarlos.)", "Alle Bilder aus der Animation entfernen? (Rückgängig holt sie zurück.)", "Rimuovere tutti i fotogrammi dall'animazione? (Annulla può ripristinarli.)", "Remover todos os quadros da animação? (Desfazer pode trazê-los de volta.)", "アニメーションのコマをすべて削除しますか？（元に戻すで復元できます）", "要移除动画中的所有帧吗？（可用撤销恢复。）" },
      // --- Mises à jour ---
      ["bouton.majs"] = new[] { "Mises à jour", "Updates", "Actualizaciones", "Updates", "Aggiornamenti", "Atualizações", "アップデート", "更新" },
      ["info.maj"] = new[] { "Chercher une nouvelle version d'Animation Facile", "Check for a new version of Animation Facile", "Buscar una nueva versión de Animation Facile", "Nach einer neuen Version von Animation Facile suchen", "Cerca una nuova versione di Animation Facile", "Procurar uma nova versão do Animation Facile", "Animation Facile の新しいバージョンを確認", "检查 Animation Facile 的新版本" },
      ["maj.installer"] = new[] { "Nouvelle version {0} : installer", "New version {0}: install", "Nueva versión {0}: instalar", "Neue Version {0}: installieren", "Nuova versione {0}: installa", "Nova versão {0}: instalar", "新しいバージョン {0}：インストール", "新版本 {0}：安装" },
      ["maj.question"] = new[] { "Installer la version {0} maintenant ? Le programme va se fermer et se rouvrir tout seul.", "Install version {0} now? The program will close and reopen by itself.", "¿Instalar la versión {0} ahora? El programa se cerrará y se volverá a abrir solo.", "Version {0} jetzt installieren? Das Programm schließt sich und öffnet sich von selbst wieder.", "Installare ora la versione {0}? Il programma si chiuderà e si riaprirà da solo.", "Instalar a versão {0} agora? O programa vai fechar e abrir de novo sozinho.", "バージョン {0} を今すぐインストールしますか？プログラムは自動で閉じて再び開きます。", "现在安装版本 {0} 吗？程序会自动关闭并重新打开。" },
      ["maj.recherche"] = new[] { "Recherche…", "Checking…", "Buscando…", "Suche…", "Ricerca…", "Procurando…", "確認中…", "正在检查…" },
      ["maj.aJour"] = new[] { "Animation Facile est à jour (version {0}).", "Animation Facile is up to date (version {0}).", "Animation Facile está actualizado (versión {0}).", "Animation Facile ist aktuell (Version {0}).", "Animation Facile è aggiornato (versione {0}).", "O Animation Facile está atualizado (versão {0}).", "Animation Facile は最新です（バージョン {0}）。", "Animation Facile 已是最新版本（{0}）。" },
      ["maj.telechargement"] = new[] { "Téléchargement… {0} %", "Downloading… {0}%", "Descargando… {0} %", "Herunterladen… {0} %", "Download… {0}%", "Baixando… {0}%", "ダウンロード中… {0}%", "正在下载… {0}%" },
      ["maj.echec"] = new[] { "La mise à jour n'a pas pu être téléchargée. Vérifiez la connexion Internet et réessayez.", "The update couldn't be downloaded. Check your Internet connection and try again.", "No se pudo descargar la actualización. Compruebe la conexión a Internet y vuelva a intentarlo.", "Das Update konnte nicht heruntergeladen werden. Prüfen Sie die Internetverbindung und versuchen Sie es erneut.", "Impossibile scaricare l'aggiornamento. Controlla la connessione Internet e riprova.", "Não foi possível baixar a atualização. Verifique a conexão com a Internet e tente novamente.", "アップデートをダウンロードできませんでした。インターネット接続を確認して、もう一度お試しください。", "无法下载更新。请检查网络连接后重试。" }
   };

   /// <summary>Texte de la langue choisie. Clé absente : la clé elle-même ; langue vide : le français.</summary>
   public static string Translate(string cle)
   {
      // An unknown key, including one that differs only in case, is returned as is. The key text
      // then shows up in the interface instead of causing an exception.
      if (!Textes.TryGetValue(cle, out string[]? valeurs))
         return cle;
      // The length test guards arrays with fewer than eight entries, and the emptiness test
      // catches blank translations. Either case falls back to the French entry. Example: with
      // indice 6 (ja), a five-entry array fails 5 > 6 and returns valeurs[0]. A full array whose
      // Japanese entry is "" also returns the French entry.
      return valeurs.Length > indice && valeurs[indice].Length > 0 ? valeurs[indice] : valeurs[0];
   }

   /// <summary>Texte avec des morceaux compris dans la langue choisie.</summary>
   public static string Format(string cle, params object[] valeurs)
      => string.Format(Culture, Translate(cle), valeurs);

   /// <summary>Toutes les clés (pour les essais).</summary>
   public static IEnumerable<string> Cles => Textes.Keys;

   /// <summary>
   /// Vérifie que chaque texte a autant de valeurs que de langues, qu'elles
   /// ne sont pas vides, et que les valeurs d'une langue ont les mêmes
   /// trous <c>{0}</c> que la valeur de référence (la première, le français).
   /// </summary>
   public static int Verifier(System.Text.StringBuilder r)
   {
      // Counts one fault per badly shaped key, plus one per language whose placeholder set differs
      // from French. A key with several mismatching languages therefore adds several faults.
      int fautes = 0;
      // The output follows the dictionary's enumeration order, not a sorted order.
      foreach ((string cle, string[] valeurs) in Textes)
      {
         // An array that is not exactly Langues.Length long, or that holds any empty string, is
         // treated as badly shaped. Such a key is reported once with its actual length, even when
         // only an empty entry was the cause.
         if (valeurs.Length != Langues.Length || valeurs.Any(x => x.Length == 0))
         {
            // The report only shows the count. For an empty entry the count can still read 8, so
            // the key name is what points to the fault.
            r.AppendLine($"  {cle} : {valeurs.Length} langue(s)");
            fautes++;
            // A badly shaped key skips the placeholder check. This keeps valeurs[k] from reading
            // beyond the array and avoids comparing empty texts.
            continue;
         }
         // French at index 0 is the reference signature. Every other language is compared with it
         // rather than with each other.
         string modele = Trous(valeurs[0]);
         // Starts at 1 because index 0 is the reference. The earlier length check guarantees that
         // k stays below Langues.Length, so Langues[k] below is valid.
         for (int k = 1; k < valeurs.Length; k++)
         {
            // The signatures are compared as exact strings. The Japanese "position" text "{1} コマ中
            // {0} コマ目" gives "{0},{1}", the same as the French "Image {0} sur {1}", so a reordered
            // placeholder passes. A missing {1} yields "{0}" and fails.
            if (Trous(valeurs[k]) != modele)
            {
               // The line names the key, the language code, the signature found, and the French
               // signature. An empty found signature prints as nothing between the colon and "au
               // lieu de".
               r.AppendLine($"  {cle} [{Langues[k].Code}] : {Trous(valeurs[k])} au lieu de {modele}");
               // Each language that does not match adds its own fault.
               fautes++;
            }
         }
      }
      // The closing summary counts every key in the table, including the keys reported above.
      r.AppendLine($"{Textes.Count} textes, {fautes} faute(s)");
      // Zero means every text has eight non-empty entries with the same placeholder set. Tests can
      // assert on this value and print the StringBuilder when it is not zero.
      return fautes;
   }

   /// <summary>
   /// Builds a placeholder signature used only by Verifier: the distinct placeholders of a text,
   /// sorted and joined by commas.
   /// </summary>
   private static string Trous(string s)
   {
      // The pattern matches only a brace, one digit and a brace, so {0} to {9} count but {10} or
      // {0:N1} do not. Distinct makes a repeated placeholder count once, and Order makes the
      // result independent of position. Example: "{2} × {3} … {0} … {1}" becomes
      // "{0},{1},{2},{3}", and a text with no placeholders gives "".
      return string.Join(",",
         System.Text.RegularExpressions.Regex.Matches(s, @"\{\d\}")
            .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).Distinct().Order());
   }
}
