/*
 * Shows a resizable dialog listing the files about to be copied into one slice for one user, where
 * only the name column can be edited. Names are typed in upper case and capped at 8 characters.
 * Revisar runs at the start and after every cell edit: it writes each edited name back into its
 * Fila and validates it with Slice.Partir. It also flags duplicates and existing files, and adds
 * up the space needed. Copy is enabled only when every row is acceptable and the total fits in
 * BytesLibres. The caller's Fila objects are updated in place, so after OK they hold the final
 * names and Sustituye flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CpmSd
{
    /// <summary>
    /// Pregunta cómo se llamará cada fichero al llegar al disco de CP/M, antes de
    /// empezar a copiar nada: CP/M sólo acepta nombres de 8 caracteres y
    /// el tipo va separado, así que hay que enseñárselo al usuario y dejarle
    /// cambiarlo.
    /// </summary>
    internal class PideNombres : Form
    {
        private readonly List<Fila> filas;
        private readonly DataGridView rejilla = new DataGridView();
        private readonly Button ok = new Button(), cancelar = new Button();
        private readonly Label resumen = new Label();
        private readonly Slice slice;
        private readonly int usuario;

        private static string T(string t) { return Idioma.T(t); }

        /// <summary>
        /// One file to copy: its source path, editable base name, fixed extension, contents and the
        /// replace flag set by Revisar.
        /// </summary>
        public class Fila
        {
            public string Ruta;
            public string Base;
            public string Extension;
            public byte[] Datos;
            public DateTime Fecha = DateTime.Now;
            /// <summary>
            /// Set by Revisar when a file with the same name already exists for this user in the
            /// slice.
            /// </summary>
            public bool Sustituye;

            /// <summary>
            /// Joins base and extension with a dot and drops the dot when the extension is empty,
            /// so README with TXT gives README.TXT and GAME with an empty extension gives GAME.
            /// </summary>
            public string Nombre { get { return Extension == "" ? Base : Base + "." + Extension; } }
        }

        public PideNombres(Slice slice, int usuario, List<Fila> filas)
        {
            this.filas = filas;
            this.slice = slice;
            this.usuario = usuario;
            Text = string.Format(T("Copy to slice {0}, user {1}"), slice.Numero, usuario);
            Font = SystemFonts.MessageBoxFont;
            ShowInTaskbar = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 360);
            MinimumSize = new Size(480, 240);

            Label intro = new Label { Text = T("CP/M names have up to 8 characters. The extension comes from the file and cannot be changed."), };
            intro.SetBounds(12, 10, 656, 20);
            intro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            rejilla.SetBounds(12, 34, 656, 256);
            rejilla.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The set of rows is fixed to the caller's list, so grid row i always matches
            // filas[i], which Revisar relies on.
            rejilla.AllowUserToAddRows = rejilla.AllowUserToDeleteRows = rejilla.AllowUserToResizeRows = false;
            rejilla.RowHeadersVisible = false;
            rejilla.SelectionMode = DataGridViewSelectionMode.CellSelect;
            rejilla.AccessibleName = T("Files to copy");
            rejilla.Columns.Add("orig", T("File in Windows"));
            rejilla.Columns.Add("nom", T("Name"));
            rejilla.Columns.Add("ext", T("Ext."));
            rejilla.Columns.Add("est", T("Status"));
            rejilla.Columns[0].ReadOnly = true; rejilla.Columns[0].Width = 240;
            rejilla.Columns[1].Width = 110;
            rejilla.Columns[2].ReadOnly = true; rejilla.Columns[2].Width = 50;
            rejilla.Columns[3].ReadOnly = true; rejilla.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ((DataGridViewTextBoxColumn)rejilla.Columns[1]).MaxInputLength = 8;

            // Rows are added in list order, and the status column starts empty until Revisar fills
            // it.
            foreach (Fila f in filas)
                rejilla.Rows.Add(Path.GetFileName(f.Ruta), f.Base, f.Extension, "");
            rejilla.EditingControlShowing += delegate(object o, DataGridViewEditingControlShowingEventArgs e)
            {
                TextBox tb = e.Control as TextBox;
                // Upper-cases text as it is typed, and Revisar upper-cases again with
                // ToUpperInvariant.
                if (tb != null) tb.CharacterCasing = CharacterCasing.Upper;
            };
            // Rechecks every row after any edit, since one rename can create or clear a duplicate
            // in another row.
            rejilla.CellEndEdit += delegate { Revisar(); };

            resumen.SetBounds(12, 298, 656, 20);
            resumen.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            ok.Text = T("Copy"); ok.DialogResult = DialogResult.OK;
            ok.SetBounds(500, 324, 84, 27); ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelar.Text = T("Cancel"); cancelar.DialogResult = DialogResult.Cancel;
            cancelar.SetBounds(592, 324, 76, 27); cancelar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.AddRange(new Control[] { intro, rejilla, resumen, ok, cancelar });
            CancelButton = cancelar;
            // The first check makes the statuses, the summary and the Copy button reflect the
            // names proposed by the caller before any edit.
            Revisar();
        }

        private void Revisar()
        {
            // Cleared by any failing row or by a lack of space, and finally copied to ok.Enabled.
            bool valido = true;
            long bloques = 0;
            HashSet<string> vistos = new HashSet<string>();
            for (int i = 0; i < filas.Count; i++)
            {
                Fila f = filas[i];
                // Reads the cell rather than f.Base so the user's edit is picked up.
                // Convert.ToString turns an empty cell into "", which is then trimmed and
                // upper-cased.
                f.Base = Convert.ToString(rejilla.Rows[i].Cells[1].Value).Trim().ToUpperInvariant();
                // Writes the normalized name back so the grid shows exactly the name that will be
                // used.
                rejilla.Rows[i].Cells[1].Value = f.Base;
                string estado = T("Ready");
                // Reset on every pass so a row renamed away from an existing file no longer claims
                // to replace it.
                f.Sustituye = false;
                try
                {
                    string b, e2;
                    // Called only as a check and its outputs are discarded, because a name it
                    // rejects with ErrorCpm goes to the catch below and its message becomes the
                    // status.
                    Slice.Partir(f.Nombre, out b, out e2);
                    // HashSet.Add returns false for a repeat, so the second and later rows with
                    // the same full name are flagged while the first keeps its own status.
                    if (!vistos.Add(f.Nombre)) { estado = T("Same name as another file"); valido = false; }
                    else if (slice.Buscar(usuario, f.Nombre) != null)
                    {
                        // An existing file for this user will be overwritten, which is allowed
                        // unless that entry is read-only.
                        f.Sustituye = true;
                        estado = slice.Buscar(usuario, f.Nombre).SoloLectura
                            ? T("Exists and is read-only") : T("Replaces the file on the card");
                        // A read-only target disables Copy for the whole batch, not only for this
                        // row.
                        if (slice.Buscar(usuario, f.Nombre).SoloLectura) valido = false;
                    }
                }
                catch (ErrorCpm e) { estado = e.Message; valido = false; }
                rejilla.Rows[i].Cells[3].Value = estado;
                // Rounds each file up to whole 4096-byte units, using long arithmetic, so 1 byte
                // counts as 4096, 4096 as 4096, 4097 as 8192 and an empty file as 0.
                bloques += (f.Datos.Length + 4096 - 1L) / 4096 * 4096;
            }
            if (bloques > slice.BytesLibres) valido = false;
            // The KB figures use integer division, so they round down, and 6000 bytes show as 5
            // KB.
            resumen.Text = string.Format(T("{0} file(s), {1:N0} KB needed, {2:N0} KB free in this slice."), filas.Count, bloques / 1024, slice.BytesLibres / 1024);
            // The summary turns red exactly when the space needed exceeds the free space, which is
            // also what disabled Copy above.
            resumen.ForeColor = bloques > slice.BytesLibres ? Color.Firebrick : SystemColors.ControlText;
            ok.Enabled = valido;
        }
    }
}
