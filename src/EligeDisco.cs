/*
 * Shows a dialog that lists the disks returned by Discos.Listar, asking for virtual disks or cards
 * according to the flag given to the constructor. The user picks one, and the caller reads it from
 * Elegido after the dialog closes with OK. The list is filled when the dialog is built and again
 * on each Refresh. The Open button is enabled only while an item is selected, and a lone result is
 * preselected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CpmSd
{
    /// <summary>Elige una tarjeta o un disco virtual de la lista de discos.</summary>
    internal class EligeDisco : Form
    {
        private readonly ListBox lista = new ListBox();
        private readonly Button ok = new Button(), cancelar = new Button(), refrescar = new Button();
        private readonly Label aviso = new Label();
        private readonly bool virtuales;

        /// <summary>
        /// Returns null when nothing is selected or the selected item is not a Disco, so read it
        /// only after the dialog returns OK.
        /// </summary>
        public Disco Elegido { get { return lista.SelectedItem as Disco; } }

        private static string T(string t) { return Idioma.T(t); }

        public EligeDisco(bool virtuales)
        {
            // Kept so that Rellenar, which runs again on every Refresh, asks Discos.Listar for the
            // same kind of disk.
            this.virtuales = virtuales;
            Text = virtuales ? T("Open a virtual disk") : T("Open a card");
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 220);

            lista.SetBounds(12, 12, 416, 110);
            lista.AccessibleName = T("Cards");
            aviso.SetBounds(12, 128, 416, 44);
            refrescar.Text = T("Refresh"); refrescar.SetBounds(12, 182, 90, 27);
            ok.Text = T("Open"); ok.DialogResult = DialogResult.OK; ok.SetBounds(256, 182, 84, 27);
            cancelar.Text = T("Cancel"); cancelar.DialogResult = DialogResult.Cancel; cancelar.SetBounds(348, 182, 80, 27);
            Controls.AddRange(new Control[] { lista, aviso, refrescar, ok, cancelar });
            AcceptButton = ok; CancelButton = cancelar;

            refrescar.Click += delegate { Rellenar(); };
            lista.SelectedIndexChanged += delegate { ok.Enabled = lista.SelectedItem != null; };
            Rellenar();
        }

        private void Rellenar()
        {
            // Clearing first means entries from an earlier fill never remain, but items added
            // before a failure inside Listar do stay.
            lista.Items.Clear();
            try
            {
                foreach (Disco d in Discos.Listar(virtuales)) lista.Items.Add(d);
                aviso.Text = lista.Items.Count == 0
                    ? T("No card found. Connect it and press Refresh.")
                    : T("Only USB and card disks are listed. A disk without AR/M is refused without touching it.");
                // When exactly one disk is found it is preselected, so the user can open it with
                // Enter.
                if (lista.Items.Count == 1) lista.SelectedIndex = 0;
            }
            catch (Exception e)
            {
                // Any exception from listing is shown in the notice label instead of escaping the
                // constructor or the Refresh click.
                aviso.Text = string.Format(T("Cannot read the list of disks: {0}"), e.Message);
            }
            // Set again after every fill, including a failed one, so the button matches the new
            // list whether or not a selection event fired.
            ok.Enabled = lista.SelectedItem != null;
        }
    }
}
