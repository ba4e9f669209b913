/*
 * Runs the program's single window, which keeps one open card (a device or an image file), the
 * slice chosen in the tree and the user area chosen in the combo box. Selecting a tree node opens
 * that slice; Pinta then fills the file list and status bar for the current user and calls Activa,
 * which enables each command by the group it joined when built. Every change to files or slices
 * ends with Actualizar, Recarga or Pinta so the view follows the card. Errors from any step go
 * through Fallo, and long card or slice transfers run inside a Progreso dialog through Larga.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace CpmSd {
    // La única ventana: elegir tarjeta, ver slices y archivos, copiar, extraer, atributos, preparar.
    class Ventana : Form {
        /// <summary>
        /// Passed unchanged to the disk chooser and to Discos.Abrir whenever a card is opened.
        /// </summary>
        readonly bool virtuales;
        /// <summary>
        /// Null while no card is open; Cerrar disposes it and clears slice with it.
        /// </summary>
        Tarjeta tarjeta;
        Slice slice;          // slice mostrado en la lista
        /// <summary>
        /// User area whose files the list shows, equal to the combo's selected index (0 to 15).
        /// </summary>
        int usuario;
        string nombreNuevo;   // nombre dado a un archivo recién renombrado
        readonly TreeView arbol = new TreeView();
        readonly ListView lista = new ListView();
        readonly ComboBox usuarios = new ComboBox();
        readonly Label titulo = new Label();
        readonly ToolStripStatusLabel estado;
        readonly ToolStripMenuItem quitarRelleno;
        /// <summary>
        /// Items enabled when a card is open. Op and Bot add items to these lists, and Activa sets
        /// Enabled from them.
        /// </summary>
        readonly List<ToolStripItem> conTarjeta = new List<ToolStripItem>();
        /// <summary>
        /// Items that need an open, prepared slice.
        /// </summary>
        readonly List<ToolStripItem> conSlice = new List<ToolStripItem>();
        /// <summary>
        /// Items that need a prepared slice and at least one selected file.
        /// </summary>
        readonly List<ToolStripItem> conArchivo = new List<ToolStripItem>();
        /// <summary>
        /// Items that need a prepared slice and exactly one selected file.
        /// </summary>
        readonly List<ToolStripItem> conSoloUno = new List<ToolStripItem>();
        /// <summary>
        /// Items that need an open slice other than slice 0, whether prepared or not.
        /// </summary>
        readonly List<ToolStripItem> sliceNoCero = new List<ToolStripItem>();
        ToolStripMenuItem mSoloLectura, mSistema;

        // Al cerrar la ventana para reabrirla en otro idioma se pasa esto a Program.
        public static bool Reabrir;
        /// <summary>
        /// Set only when the open card's Origen is an existing file.
        /// </summary>
        public static string ReabrirArchivo;     // repetir AbrirArchivo con esta ruta
        /// <summary>
        /// True when a card was open but its Origen is not a file, so the disk chooser is shown
        /// again instead.
        /// </summary>
        public static bool ReabrirTarjeta;       // repetir ElegirTarjeta

        /// <summary>
        /// Every visible string goes through this, so the texts follow the language chosen before
        /// the window was built.
        /// </summary>
        static string T(string t) { return Idioma.T(t); }

        /// <summary>
        /// archivo, when not null, is opened on Shown; otherwise pideTarjeta decides whether the
        /// disk chooser opens straight away.
        /// </summary>
        public Ventana(string archivo, bool pideTarjeta, bool virtuales) {
            this.virtuales = virtuales;
            Text = "CPM-SD";
            Font = SystemFonts.MessageBoxFont;
            // Layout numbers below are given at 96 DPI and scaled to the screen's real DPI.
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 520); MinimumSize = new Size(620, 380);
            StartPosition = FormStartPosition.CenterScreen;

            var menu = new MenuStrip();
            {
                var tar = new ToolStripMenuItem(T("&Card"));
                tar.DropDownItems.Add(Op(T("Open &card..."), delegate { AbrirTarjeta(); }, null));
                tar.DropDownItems.Add(Op(T("Open &image..."), delegate { AbrirImagen(); }, null));
                // F5 rereads the card: the slice list is rebuilt and the last slice number is
                // selected again.
                tar.DropDownItems.Add(Op(T("&Refresh"), delegate { Actualizar(); }, conTarjeta, Keys.F5));
                tar.DropDownItems.Add(new ToolStripSeparator());
                tar.DropDownItems.Add(Op(T("&Save to an image..."), delegate { GuardarImagen(); }, conTarjeta));
                tar.DropDownItems.Add(Op(T("Res&tore from an image..."), delegate { RestaurarImagen(); }, conTarjeta));
                tar.DropDownItems.Add(new ToolStripSeparator());
                tar.DropDownItems.Add(Op(T("E&xit"), delegate { Close(); }, null));

                var sli = new ToolStripMenuItem(T("&Slice"));
                // Kept in sliceNoCero, so it is never enabled on slice 0, and Preparar also
                // returns early there.
                var prepara = Op(T("&Prepare or empty..."), delegate { Preparar(); }, sliceNoCero);
                sli.DropDownItems.Add(prepara);
                sli.DropDownItems.Add(Op(T("&Name..."), delegate { NombrarSlice(); }, conSlice));
                sli.DropDownItems.Add(new ToolStripSeparator());
                sli.DropDownItems.Add(Op(T("&Export to a file..."), delegate { ExportarSlice(); }, conSlice));
                sli.DropDownItems.Add(Op(T("&Import from a file..."), delegate { ImportarSlice(); }, sliceNoCero));

                var arc = new ToolStripMenuItem(T("&Files"));
                arc.DropDownItems.Add(Op(T("&Add from Windows..."), delegate { AnadirDialogo(); }, conSlice, Keys.Insert));
                arc.DropDownItems.Add(Op(T("&Extract to Windows..."), delegate { Extraer(); }, conArchivo, Keys.F6));
                arc.DropDownItems.Add(Op(T("Re&name..."), delegate { Renombrar(); }, conSoloUno, Keys.F2));
                arc.DropDownItems.Add(Op(T("&Delete"), delegate { Borrar(); }, conArchivo, Keys.Delete));
                arc.DropDownItems.Add(new ToolStripSeparator());
                mSoloLectura = Op(T("&Read-only"), delegate { CambiaAtributo(true); }, conArchivo);
                mSistema = Op(T("&System"), delegate { CambiaAtributo(false); }, conArchivo);
                arc.DropDownItems.Add(mSoloLectura); arc.DropDownItems.Add(mSistema);
                arc.DropDownItems.Add(new ToolStripSeparator());
                // Its Checked state is read by Extraer and passed to Slice.Extraer for every file
                // extracted.
                quitarRelleno = new ToolStripMenuItem(T("Remove the 1Ah filling when extracting"));
                quitarRelleno.Checked = true; quitarRelleno.CheckOnClick = true;
                arc.DropDownItems.Add(quitarRelleno);

                var idi = new ToolStripMenuItem("&Language / Idioma");
                string[][] idiomas = { new string[] { "en", "English" }, new string[] { "es", "Español" } };
                // Each item captures its own codigo local, so each click passes that item's
                // language code.
                for (int i = 0; i < idiomas.Length; i++) {
                    string[] k = idiomas[i];
                    string codigo = k[0];
                    var opt = new ToolStripMenuItem(k[1]);
                    // Only the entry matching the current language is checked.
                    opt.Checked = Idioma.Actual == codigo;
                    // Choosing the language already in use does nothing; see CambiaIdioma.
                    opt.Click += delegate { CambiaIdioma(codigo); };
                    idi.DropDownItems.Add(opt);
                }

                var ayuda = new ToolStripMenuItem(T("&Help"));
                ayuda.DropDownItems.Add(Op(T("&About CPM-SD..."), delegate { AcercaDe(); }, null));
                menu.Items.AddRange(new ToolStripItem[] { tar, sli, arc, idi, ayuda });
            }
            MainMenuStrip = menu;

            var barra = new ToolStrip();
            barra.GripStyle = ToolStripGripStyle.Hidden;
            barra.Items.Add(Bot(T("Open card"), delegate { AbrirTarjeta(); }, null));
            barra.Items.Add(new ToolStripSeparator());
            barra.Items.Add(Bot(T("Add"), delegate { AnadirDialogo(); }, conSlice));
            barra.Items.Add(Bot(T("Extract"), delegate { Extraer(); }, conArchivo));
            barra.Items.Add(Bot(T("Rename"), delegate { Renombrar(); }, conSoloUno));
            barra.Items.Add(Bot(T("Delete"), delegate { Borrar(); }, conArchivo));
            barra.Items.Add(new ToolStripSeparator());
            barra.Items.Add(Bot(T("Prepare slice"), delegate { Preparar(); }, sliceNoCero));

            var estadoBarra = new StatusStrip();
            estado = new ToolStripStatusLabel();
            estado.Spring = true; estado.TextAlign = ContentAlignment.MiddleLeft;
            estadoBarra.Items.Add(estado);
            var firma = new ToolStripStatusLabel("© 2026 J.P.G.");
            firma.ForeColor = SystemColors.GrayText;
            estadoBarra.Items.Add(firma);

            var corte = new SplitContainer();
            corte.Dock = DockStyle.Fill;
            corte.FixedPanel = FixedPanel.Panel1;
            arbol.Dock = DockStyle.Fill; arbol.HideSelection = false;
            arbol.AccessibleName = T("Slices");
            arbol.AfterSelect += delegate { CambiaSlice(); };
            corte.Panel1.Controls.Add(arbol);

            var cabeza = new Panel();
            cabeza.Dock = DockStyle.Top; cabeza.Height = 34;
            titulo.SetBounds(6, 8, 300, 20);
            titulo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var lu = new Label(); lu.Text = T("User:"); lu.AutoSize = true;
            lu.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            usuarios.DropDownStyle = ComboBoxStyle.DropDownList;
            usuarios.AccessibleName = T("User area");
            usuarios.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Sixteen user areas, 0 to 15. The item index equals the user number, so SelectedIndex
            // is used directly as usuario.
            for (int i = 0; i < 16; i++) usuarios.Items.Add(i.ToString());
            usuarios.SelectedIndex = 0;
            // Changing the user only filters the list again; the slice is not reread.
            usuarios.SelectedIndexChanged += delegate { usuario = usuarios.SelectedIndex; Pinta(); };
            cabeza.Controls.Add(titulo); cabeza.Controls.Add(lu); cabeza.Controls.Add(usuarios);
            // The header is laid out by hand: the combo and its label stay against the right edge,
            // and the title takes the remaining width, never less than 10 pixels.
            cabeza.Resize += delegate {
                usuarios.SetBounds(cabeza.Width - 66, 5, 60, 24);
                lu.Location = new Point(cabeza.Width - 70 - lu.Width, 9);
                titulo.Width = Math.Max(10, cabeza.Width - 80 - lu.Width);
            };

            lista.Dock = DockStyle.Fill; lista.View = View.Details; lista.FullRowSelect = true;
            lista.HideSelection = false; lista.AccessibleName = T("Files");
            lista.Columns.Add(T("Name"), 170); lista.Columns.Add(T("Size"), 90, HorizontalAlignment.Right);
            lista.Columns.Add(T("Attributes"), 110); lista.Columns.Add(T("Date"), 130);
            // Selection changes only refresh which commands are enabled and the attribute check
            // marks.
            lista.SelectedIndexChanged += delegate { Activa(); };
            // A double click extracts the selection; Extraer returns at once if nothing is
            // selected.
            lista.DoubleClick += delegate { Extraer(); };
            var ctx = new ContextMenuStrip();
            ctx.Items.Add(Op(T("Extract..."), delegate { Extraer(); }, conArchivo));
            ctx.Items.Add(Op(T("Rename..."), delegate { Renombrar(); }, conSoloUno));
            ctx.Items.Add(Op(T("Delete"), delegate { Borrar(); }, conArchivo));
            lista.ContextMenuStrip = ctx;
            corte.Panel2.Controls.Add(lista); corte.Panel2.Controls.Add(cabeza);

            // Windows Forms docks controls in reverse z-order, so the order of these additions
            // decides which bars take the edges first.
            Controls.Add(corte); Controls.Add(estadoBarra); Controls.Add(barra); Controls.Add(menu);
            corte.BringToFront();   // por debajo del relleno de arriba, para que no lo tape
            // Drops are accepted on the form and on both views, because a drop over a child
            // control does not reach the form.
            AceptaArrastre(this); AceptaArrastre(lista); AceptaArrastre(arbol);
            // Disposing the card on close also releases an image file before any reopening in
            // another language.
            FormClosed += delegate { Cerrar(); };
            // Called before any card exists, so every group starts disabled.
            Activa();
            // El tamaño mínimo y la división del panel de slices se fijan cuando la
            // ventana ya tiene su tamaño real.
            Shown += delegate {
                corte.Panel1MinSize = 160;
                corte.SplitterDistance = 240;
                // Files are opened only once the window is visible, so the choice dialog and any
                // error box have a shown owner.
                estado.Text = Inicio();
                if (archivo != null) AbrirArchivo(archivo);
                else if (pideTarjeta) ElegirTarjeta();
            };
        }

        // Guarda el idioma elegido y cierra la ventana para que se reabra en el nuevo,
        // con la misma tarjeta o imagen.
        void CambiaIdioma(string codigo) {
            // Same language: nothing to reopen.
            if (codigo == Idioma.Actual) return;
            Idioma.Elegir(codigo);
            Reabrir = true;
            // Ends with Close; FormClosed then disposes the card, and the Program class reads
            // these static fields to build the new window.
            ReabrirArchivo = tarjeta != null && File.Exists(tarjeta.Origen) ? tarjeta.Origen : null;
            ReabrirTarjeta = tarjeta != null && ReabrirArchivo == null;
            Close();
        }

        void AcercaDe() {
            MessageBox.Show(this, string.Format(T("CPM-SD: card manager for AR/M {0}\n{1}\n\nAR/M is MIT licensed. CP/M 3 is by Digital Research, distributed with permission of DRDOS, Inc.: see NOTICE.txt."), "1.0", "\u00A9 2026 Juan Pérez Gómez"), "CPM-SD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Creates a menu item with its click handler and, when grupo is not null, puts it under
        /// Activa's control.
        /// </summary>
        ToolStripMenuItem Op(string texto, EventHandler accion, List<ToolStripItem> grupo) {
            var it = new ToolStripMenuItem(texto);
            it.Click += accion;
            if (grupo != null) grupo.Add(it);
            return it;
        }
        /// <summary>
        /// Same as above, also giving the item a shortcut key.
        /// </summary>
        ToolStripMenuItem Op(string texto, EventHandler accion, List<ToolStripItem> grupo, Keys atajo) {
            var it = Op(texto, accion, grupo);
            it.ShortcutKeys = atajo;
            return it;
        }
        /// <summary>
        /// Toolbar buttons show text only and join the same groups as their menu items.
        /// </summary>
        ToolStripButton Bot(string texto, EventHandler accion, List<ToolStripItem> grupo) {
            var it = new ToolStripButton(texto);
            it.DisplayStyle = ToolStripItemDisplayStyle.Text;
            it.Click += accion;
            if (grupo != null) grupo.Add(it);
            return it;
        }

        // Un botón y un menú sólo se pueden usar cuando tiene sentido lo que hacen.
        void Activa() {
            bool hay = tarjeta != null;
            bool abierto = hay && slice != null;
            // A slice that is open but not prepared only permits the sliceNoCero commands.
            bool preparado = abierto && slice.Preparado;
            int elegidos = lista.SelectedItems.Count;
            foreach (ToolStripItem it in conTarjeta) it.Enabled = hay;
            foreach (ToolStripItem it in conSlice) it.Enabled = preparado;
            foreach (ToolStripItem it in conArchivo) it.Enabled = preparado && elegidos > 0;
            foreach (ToolStripItem it in conSoloUno) it.Enabled = preparado && elegidos == 1;
            // Reached only when abierto is true, so slice is not null here.
            foreach (ToolStripItem it in sliceNoCero) it.Enabled = abierto && slice.Numero != 0;
            usuarios.Enabled = preparado;
            if (elegidos > 0) {
                // The check marks show the first selected file's attributes; CambiaAtributo uses
                // the same file to decide the new value.
                var a = (ArchivoCpm)lista.SelectedItems[0].Tag;
                mSoloLectura.Checked = a.SoloLectura; mSistema.Checked = a.Sistema;
            } else { mSoloLectura.Checked = false; mSistema.Checked = false; }
        }

        /// <summary>
        /// Safe to call with no card open; slice is cleared too because it belongs to the disposed
        /// card.
        /// </summary>
        void Cerrar() { if (tarjeta != null) tarjeta.Dispose(); tarjeta = null; slice = null; }

        // Los errores previstos (ErrorCpm) sólo se muestran; el resto también se anota
        // en un archivo de registro.
        void Fallo(Exception e) {
            // Unexpected exceptions are written in full to CPM-SD.log in the temp folder,
            // replacing the previous log.
            if (!(e is ErrorCpm)) {
                // A failure to write the log is ignored so the message box still appears.
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "CPM-SD.log"), e.ToString()); }
                catch (Exception) { }
            }
            // Every error, expected or not, shows only its Message to the user.
            MessageBox.Show(this, e.Message, "CPM-SD", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // ------ tarjeta ------

        void AbrirImagen() {
            using (var d = new OpenFileDialog()) {
                d.Title = T("Open an image of a card");
                d.Filter = T("Card images (*.img;*.dsk)|*.img;*.dsk|All files (*.*)|*.*");
                if (d.ShowDialog(this) == DialogResult.OK) AbrirArchivo(d.FileName);
            }
        }

        // Abierto en lectura y escritura para que guardar y restaurar funcione sobre
        // esta misma imagen.
        void AbrirArchivo(string ruta) {
            // The current card is closed before the new file is tried, so a failed open leaves no
            // card open.
            Cerrar();
            FileStream fs = null;
            try {
                // Other programs may still read the image but cannot write to it while it is open
                // here.
                fs = new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                // The length is passed as a count of 512-byte units; any part of a final unit is
                // dropped by the integer division.
                tarjeta = new Tarjeta(fs, fs.Length / 512, ruta);
            } catch (Exception e) {
                // The stream is disposed here only when opening fails; on success it stays with
                // the card.
                if (fs != null) fs.Dispose();
                Fallo(e);
            }
            // Runs even after a failure, so the tree and title are cleared for the closed card.
            Actualizar();
        }

        // Windows, con UIPI, no entrega los arrastres de Windows Explorer a una
        // ventana con más privilegios que la suya: por mucho que se acepte, no termina.
        public static bool Administrador() {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Chooses the idle status text; as administrator it points to Add, since drag and drop
        /// from the shell cannot arrive.
        /// </summary>
        static string Inicio() {
            if (!Administrador()) return T("Open a card or an image. You can drag files here from Windows.");
            return T("Open a card or an image. CPM-SD was started as administrator, so Windows does not let you drag files here: use Add.");
        }

        void AbrirTarjeta() { ElegirTarjeta(); }
        void ElegirTarjeta() {
            using (var d = new EligeDisco(virtuales)) {
                // Cancelling, or closing the dialog with nothing chosen, leaves the current card
                // open.
                if (d.ShowDialog(this) != DialogResult.OK || d.Elegido == null) return;
                Cerrar();
                Cursor = Cursors.WaitCursor;
                try {
                    tarjeta = Discos.Abrir(d.Elegido, virtuales);
                } catch (Exception e) {
                    Fallo(e);
                } finally { Cursor = Cursors.Default; }
                // Rebuilds the tree whether or not the open succeeded.
                Actualizar();
            }
        }

        void Actualizar() {
            // The slice number must be read before slice is cleared below. With no open slice, the
            // selected node's number is used, else 0.
            int num = slice != null ? slice.Numero : (arbol.SelectedNode != null ? (int)arbol.SelectedNode.Tag : 0);
            arbol.BeginUpdate();
            arbol.Nodes.Clear();
            // The title shows the card's origin, an image path or the chosen disk.
            Text = tarjeta != null ? ("CPM-SD - " + tarjeta.Origen) : "CPM-SD";
            slice = null;
            if (tarjeta != null) {
                try {
                    for (int i = 0; i < tarjeta.Slices; i++) {
                        bool preparado; string nombre;
                        // Each slice is asked for its prepared flag and name; a failure stops the
                        // loop, leaving the nodes added so far.
                        tarjeta.Etiqueta(i, out preparado, out nombre);
                        // Example: slice 2 named GAMES shows "Slice 2: GAMES", an unnamed prepared
                        // slice shows "Slice 2", and an unprepared one shows "Slice 2 (not
                        // prepared)".
                        string txt = string.Format(T("Slice {0}"), i) + (preparado ? (nombre != "" ? ": " + nombre : "") : T(" (not prepared)"));
                        // The node's Tag keeps the slice number, which CambiaSlice and Actualizar
                        // read back.
                        var nodo = new TreeNode(txt); nodo.Tag = i;
                        if (!preparado) nodo.ForeColor = SystemColors.GrayText;
                        arbol.Nodes.Add(nodo);
                    }
                } catch (Exception e) { Fallo(e); }
            }
            arbol.EndUpdate();
            // Selecting a node fires AfterSelect, which opens the slice and repaints. The number
            // is clamped: slice 7 before and 4 slices now selects slice 3.
            if (arbol.Nodes.Count > 0) arbol.SelectedNode = arbol.Nodes[Math.Min(num, arbol.Nodes.Count - 1)];
            else Pinta();
        }

        void CambiaSlice() {
            slice = null;
            if (tarjeta != null && arbol.SelectedNode != null) {
                // A failed open leaves slice null, and Pinta then shows an empty list.
                try { slice = tarjeta.AbrirSlice((int)arbol.SelectedNode.Tag); }
                catch (Exception e) { Fallo(e); }
            }
            Pinta();
        }

        void Pinta() {
            // Selected names are saved before the list is rebuilt, so the same files stay selected
            // afterwards.
            var elegido = new HashSet<string>();
            foreach (ListViewItem i in lista.SelectedItems) elegido.Add(i.Text);
            // Right after a rename, only the new name is selected, and nombreNuevo is used just
            // once.
            if (nombreNuevo != null) { elegido.Clear(); elegido.Add(nombreNuevo); nombreNuevo = null; }
            lista.BeginUpdate();
            lista.Items.Clear();
            if (slice != null) {
                foreach (ArchivoCpm a in slice.Archivos) {
                    // Only the current user's files are listed; files in other user areas are
                    // still counted below.
                    if (a.Usuario != usuario) continue;
                    var it = new ListViewItem(a.Nombre);
                    it.Tag = a;
                    // Sizes are rounded up to whole KB: 1 byte and 1024 bytes show 1 KB, 1025
                    // bytes show 2 KB, and 0 bytes show 0 KB.
                    it.SubItems.Add(string.Format("{0:N0} KB", (a.Bytes + 1023) / 1024));
                    var at = new List<string>();
                    if (a.SoloLectura) at.Add(T("Read-only"));
                    if (a.Sistema) at.Add(T("System"));
                    if (a.Archivado) at.Add(T("Archive"));
                    it.SubItems.Add(string.Join(", ", at.ToArray()));
                    // DateTime.MinValue marks a file without a date, shown as an empty column.
                    it.SubItems.Add(a.Fecha == DateTime.MinValue ? "" : a.Fecha.ToString("dd-MM-yyyy HH:mm"));
                    lista.Items.Add(it);
                    // Selection is set after the item joins the list, because
                    // ListViewItem.Selected has no effect on an item outside a ListView.
                    it.Selected = elegido.Contains(a.Nombre);
                }
            }
            lista.EndUpdate();
            if (tarjeta == null) { titulo.Text = ""; estado.Text = Inicio(); }
            else if (slice == null || !slice.Preparado) {
                titulo.Text = "";
                estado.Text = slice != null ? T("This slice is not prepared. Use Prepare slice to use it.") : "";
            } else {
                titulo.Text = string.Format(T("Slice {0}"), slice.Numero);
                // Counts every file in the slice, across all user areas.
                int total = 0; foreach (ArchivoCpm a in slice.Archivos) total++;
                // Free space is rounded down to whole KB. The number of directory entries is the
                // fixed Slice.Entradas.
                estado.Text = string.Format(T("{0} files in user {1}, {2} in the slice. {3:N0} KB free, {4} of {5} directory entries free."), lista.Items.Count, usuario, total, slice.BytesLibres / 1024, slice.EntradasLibres, Slice.Entradas);
            }
            // Runs last, so the enabled commands match the rebuilt list and its selection.
            Activa();
        }
        /// <summary>
        /// Rereads the slice from the card before repainting. A failed reread is reported, and the
        /// list is repainted from whatever the slice still holds.
        /// </summary>
        void Recarga() {
            if (slice == null) { Pinta(); return; }
            try { slice.Releer(); } catch (Exception e) { Fallo(e); }
            Pinta();
        }

        /// <summary>
        /// Returns the files behind the selected rows, in selection order.
        /// </summary>
        List<ArchivoCpm> Seleccion() {
            var l = new List<ArchivoCpm>();
            foreach (ListViewItem i in lista.SelectedItems) l.Add((ArchivoCpm)i.Tag);
            return l;
        }

        // ------ copiar al slice ------

        void AnadirDialogo() {
            using (var d = new OpenFileDialog()) {
                d.Title = T("Copy files to the card");
                d.Multiselect = true;
                if (d.ShowDialog(this) == DialogResult.OK) Anadir(d.FileNames);
            }
        }

        // Se pregunta el nombre de cada uno, ya con el sugerido del 8.3.
        void Anadir(string[] rutas) {
            // Dropped files reach here without the menu's checks, so an open, prepared slice is
            // required again.
            if (slice == null || !slice.Preparado) {
                MessageBox.Show(this, T("First open a card or an image and choose a prepared slice."), "CPM-SD", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var pendientes = new List<PideNombres.Fila>();
            var rechazados = new List<string>();
            foreach (string r in rutas) {
                try {
                    // Folders and files above 8339456 bytes are rejected. Any read error rejects
                    // only that file, and the rest are still offered.
                    if (Directory.Exists(r)) { rechazados.Add(Path.GetFileName(r) + T(": folders are not copied")); continue; }
                    var fi = new FileInfo(r);
                    if (fi.Length > 8339456) { rechazados.Add(fi.Name + T(": larger than a slice")); continue; }
                    var f = new PideNombres.Fila();
                    f.Ruta = r;
                    // The Windows name is turned into suggested 8.3 parts, which the naming dialog
                    // shows for editing.
                    f.Base = Slice.Sugerir(Path.GetFileNameWithoutExtension(r));
                    f.Extension = Slice.SugerirExtension(Path.GetExtension(r));
                    // Whole files are read into memory now, before the dialog, so the copy loop
                    // does not touch the Windows files again.
                    f.Datos = File.ReadAllBytes(r);
                    f.Fecha = fi.LastWriteTime;
                    pendientes.Add(f);
                } catch (Exception e) { rechazados.Add(Path.GetFileName(r) + ": " + e.Message); }
            }
            if (rechazados.Count > 0)
                MessageBox.Show(this, T("These cannot be copied:") + "\n\n" + string.Join("\n", rechazados.ToArray()), "CPM-SD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Nothing copyable is left, so no naming dialog is shown.
            if (pendientes.Count == 0) return;

            // The dialog receives the slice and user, and the copy loop below takes each row's
            // Nombre after the dialog accepts.
            using (var dlg = new PideNombres(slice, usuario, pendientes)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                int hechos = 0;
                Cursor = Cursors.WaitCursor;
                try {
                    foreach (PideNombres.Fila f in pendientes) {
                        estado.Text = string.Format(T("Copying {0}..."), f.Nombre);
                        // Forces the status text to repaint, since the copy runs on the window's
                        // own thread and blocks normal painting.
                        Refresh();
                        slice.Anadir(usuario, f.Nombre, f.Datos, f.Sustituye, f.Fecha);
                        hechos++;
                    }
                } catch (Exception e) {
                    // Copying stops at the first failure. Files already copied stay, and the
                    // message says how many: "2 of 5 copied."
                    Fallo(new ErrorCpm(string.Format(T("{0} of {1} copied. {2}"), hechos, pendientes.Count, e.Message)));
                } finally { Cursor = Cursors.Default; }
                // Runs after both success and failure, so partially copied files show up.
                Recarga();
            }
        }

        // ------ extraer, nombrar, borrar, atributos ------

        void Extraer() {
            List<ArchivoCpm> sel = Seleccion();
            if (sel.Count == 0) return;
            // A cancelled folder dialog extracts nothing.
            using (var fd = new FolderBrowserDialog()) {
                fd.Description = string.Format(T("Folder to extract {0} file(s) to:"), sel.Count);
                if (fd.ShowDialog(this) != DialogResult.OK) return;
                int hechos = 0;
                Cursor = Cursors.WaitCursor;
                try {
                    foreach (ArchivoCpm a in sel) {
                        string destino = Path.Combine(fd.SelectedPath, a.Nombre);
                        // An existing file is replaced only after a Yes; No is the default button,
                        // and a skipped file is not counted.
                        if (File.Exists(destino) && MessageBox.Show(this, string.Format(T("{0} already exists. Replace it?"), destino), "CPM-SD", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) continue;
                        // The 1Ah filling check mark decides whether Slice.Extraer removes that
                        // filling.
                        File.WriteAllBytes(destino, slice.Extraer(a, quitarRelleno.Checked));
                        // Se conserva la fecha del archivo, si la tiene.
                        if (a.Fecha != DateTime.MinValue) File.SetLastWriteTime(destino, a.Fecha);
                        hechos++;
                    }
                    // Reached only if every file was handled; an exception stops the rest and
                    // shows an error instead of this count.
                    estado.Text = string.Format(T("{0} file(s) extracted to {1}"), hechos, fd.SelectedPath);
                } catch (Exception e) { Fallo(e); }
                finally { Cursor = Cursors.Default; }
            }
        }

        void Renombrar() {
            List<ArchivoCpm> sel = Seleccion();
            if (sel.Count != 1) return;
            ArchivoCpm a = sel[0];
            // Only the base name is edited, up to 8 characters, and the extension is kept.
            using (var dlg = new PideTexto(string.Format(T("Rename {0}"), a.Nombre), string.Format(T("New name, up to 8 characters. Extension: {0}"), a.Extension == "" ? T("none") : ("." + a.Extension)), a.Base, 8)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // Example: GAME.COM renamed to PLAY becomes PLAY.COM; a file with no extension
                    // gets no dot.
                    string nombre = a.Extension == "" ? dlg.Valor : (dlg.Valor + "." + a.Extension);
                    slice.Renombrar(a, nombre);
                    // Set only on success, so Pinta selects the renamed file.
                    nombreNuevo = nombre;
                } catch (Exception e) { Fallo(e); }
                // Repaints even after a failed rename; the slice is not reread here.
                Pinta();
            }
        }

        void Borrar() {
            List<ArchivoCpm> sel = Seleccion();
            if (sel.Count == 0) return;
            string msg = sel.Count == 1 ? string.Format(T("Delete {0}?"), sel[0].Nombre) : string.Format(T("Delete {0} files?"), sel.Count);
            // The system warning is shown only for CPM3.SYS in slice 0 and is put before the usual
            // question.
            foreach (ArchivoCpm a in sel)
                if (slice.Numero == 0 && a.Nombre == "CPM3.SYS") msg = T("CPM3.SYS is the system: without it the card will NOT start.") + "\n\n" + msg;
            // No is the default, so pressing Enter deletes nothing.
            if (MessageBox.Show(this, msg, "CPM-SD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try {
                var nombres = new List<string>();
                foreach (ArchivoCpm a in sel) nombres.Add(a.Nombre);
                // Names are copied first, and each file is looked up again by name in the current
                // user area just before it is deleted. A name no longer found is skipped.
                foreach (string n in nombres) {
                    ArchivoCpm a = slice.Buscar(usuario, n);
                    if (a != null) slice.Borrar(a);
                }
            } catch (Exception e) { Fallo(e); }
            // Rereads the slice so the list matches the card even if a deletion failed partway.
            Recarga();
        }

        // Pone en todos los elegidos el valor contrario al que tiene el primero.
        void CambiaAtributo(bool esLectura) {
            List<ArchivoCpm> sel = Seleccion();
            if (sel.Count == 0) return;
            // Example: if the first selected file is read-only and the second is not, both become
            // not read-only.
            bool valor = esLectura ? !sel[0].SoloLectura : !sel[0].Sistema;
            try {
                var nombres = new List<string>();
                foreach (ArchivoCpm a in sel) nombres.Add(a.Nombre);
                foreach (string n in nombres) {
                    ArchivoCpm a = slice.Buscar(usuario, n);
                    if (a != null)
                        slice.Atributos(a, esLectura ? valor : a.SoloLectura, esLectura ? a.Sistema : valor);
                }
            } catch (Exception e) { Fallo(e); }
            // Repaints without rereading; the attribute values come from the slice's own file
            // entries.
            Pinta();
        }

        // ------ slices ------

        void Preparar() {
            // Slice 0 is never prepared from here, even if this is called while the command is
            // disabled.
            if (slice == null || slice.Numero == 0) return;
            int n = slice.Numero;
            // The warning appears only when the slice already holds a prepared file system; an
            // unprepared slice goes straight to the name.
            if (slice.Preparado && MessageBox.Show(this, string.Format(T("Slice {0} is already prepared. EVERYTHING in it will be erased. Continue?"), n), "CPM-SD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            using (var dlg = new PideTexto(string.Format(T("Prepare slice {0}"), n), T("Name, optional, up to 16 characters:"), "", 16)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // An empty name is passed as the empty string; the tree is rebuilt afterwards in
                // any case to show the new state.
                try { tarjeta.Preparar(n, dlg.Valor); }
                catch (Exception e) { Fallo(e); }
                Actualizar();
            }
        }

        void NombrarSlice() {
            if (slice == null) return;
            bool p; string nombre;
            // The current name fills the dialog; if it cannot be read, nothing is asked.
            try { tarjeta.Etiqueta(slice.Numero, out p, out nombre); }
            catch (Exception e) { Fallo(e); return; }
            using (var dlg = new PideTexto(string.Format(T("Name slice {0}"), slice.Numero), T("Name, up to 16 characters:"), nombre, 16)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try { tarjeta.NombrarSlice(slice.Numero, dlg.Valor); }
                catch (Exception e) { Fallo(e); }
                // Rebuilds the tree so the node label shows the new name.
                Actualizar();
            }
        }

        // Las operaciones largas se hacen con una ventana de progreso.
        bool Larga(string titulo, Action<Action<int>> trabajo) {
            using (var prog = new Progreso(titulo, trabajo)) {
                prog.ShowDialog(this);
                if (prog.Error == null) return true;
                Fallo(prog.Error);
                return false;
            }
        }

        static string Filtro() {
            return T("Images (*.img)|*.img|All files (*.*)|*.*");
        }

        void GuardarImagen() {
            if (tarjeta == null) return;
            using (var d = new SaveFileDialog()) {
                d.Title = T("Save the card to an image");
                d.Filter = Filtro(); d.FileName = "CPM-CARD.img"; d.DefaultExt = "img";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string ruta = d.FileName;
                // The status line appears only on success. Size example: 4194304 sectors divided
                // by 2048 shows 2,048 MB.
                if (Larga(T("Saving the card..."), delegate (Action<int> a) { tarjeta.GuardarImagen(ruta, a); }))
                    estado.Text = string.Format(T("Card saved and checked: {0} ({1:N0} MB)."), ruta, tarjeta.SectoresImagen / 2048);
            }
        }

        void RestaurarImagen() {
            if (tarjeta == null) return;
            using (var d = new OpenFileDialog()) {
                d.Title = T("Restore the card from an image"); d.Filter = Filtro();
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string ruta = d.FileName;
                // Se mira antes lo que trae, para mostrarlo: restaurar pisa todo y no
                // tiene vuelta atrás.
                int slices;
                // Reading the image's slice count first also stops here if the file cannot be read
                // as an image.
                try { slices = Tarjeta.SlicesDeImagen(ruta); }
                catch (Exception e) { Fallo(e); return; }
                // No is the default button, so Enter does not overwrite the card.
                if (MessageBox.Show(this, string.Format(T("EVERYTHING on {0} will be replaced by {1}, with {2} slices. This cannot be undone.\n\nContinue?"), tarjeta.Origen, Path.GetFileName(ruta), slices), "CPM-SD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                bool ok = Larga(T("Restoring the card..."), delegate (Action<int> a) { tarjeta.RestaurarImagen(ruta, a); });
                // The tree is rebuilt after success or failure, because a failed restore may
                // already have changed the card.
                slice = null; Actualizar();
                if (ok) estado.Text = string.Format(T("Card restored and checked from {0}."), ruta);
            }
        }

        void ExportarSlice() {
            if (slice == null) return;
            int n = slice.Numero;
            using (var d = new SaveFileDialog()) {
                d.Title = string.Format(T("Export slice {0}"), n); d.Filter = Filtro();
                // Suggested file name: SLICE3.img for slice 3.
                d.FileName = "SLICE" + n + ".img"; d.DefaultExt = "img";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string ruta = d.FileName;
                // Export works on slice 0 too, as long as it is open.
                if (Larga(string.Format(T("Exporting slice {0}..."), n), delegate (Action<int> a) { tarjeta.ExportarSlice(n, ruta, a); }))
                    estado.Text = string.Format(T("Slice {0} saved and checked: {1}."), n, ruta);
            }
        }

        void ImportarSlice() {
            // Importing over slice 0 is refused, as with Preparar.
            if (slice == null || slice.Numero == 0) return;
            int n = slice.Numero;
            using (var d = new OpenFileDialog()) {
                d.Title = string.Format(T("Import a file to slice {0}"), n); d.Filter = Filtro();
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string ruta = d.FileName;
                // A prepared slice asks for confirmation first, with No as the default.
                if (slice.Preparado && MessageBox.Show(this, string.Format(T("Slice {0} is already prepared. EVERYTHING in it will be erased. Continue?"), n), "CPM-SD", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                using (var dlg = new PideTexto(string.Format(T("Import a file to slice {0}"), n), T("Name, optional, up to 16 characters. Empty keeps the one in the file:"), "", 16)) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // An empty answer becomes null, so the import keeps the name stored in the
                    // file.
                    string nombre = dlg.Valor == "" ? null : dlg.Valor;
                    bool ok = Larga(string.Format(T("Importing to slice {0}..."), n), delegate (Action<int> a) { tarjeta.ImportarSlice(n, ruta, nombre, a); });
                    // Rebuilds after success or failure, since the slice may have been changed
                    // partway.
                    Actualizar();
                    if (ok) estado.Text = string.Format(T("Slice {0} imported and checked from {1}."), n, ruta);
                }
            }
        }

        // Se aceptan archivos arrastrados desde Windows Explorer sobre la ventana
        // y sobre sus controles.
        void AceptaArrastre(Control c) {
            c.AllowDrop = true;
            c.DragEnter += delegate (object o, DragEventArgs e) {
                // Only file lists from Windows are accepted, as a copy; anything else shows the
                // no-drop cursor.
                e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            };
            c.DragDrop += delegate (object o, DragEventArgs e) {
                var rutas = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Drops that carry no file list are ignored.
                if (rutas == null) return;
                // Anadir() abre diálogos: se hace cuando el arrastre ya ha terminado.
                BeginInvoke(new Action(delegate () { Activate(); Anadir(rutas); }));
            };
        }
    }
}
