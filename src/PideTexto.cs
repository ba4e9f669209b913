/*
 * Asks for one line of text: a label with the question, a text box in upper case holding the
 * initial value and limited in length, and OK and Cancel. The caller reads Valor after OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CpmSd
{
    /// <summary>Pide un texto corto: un nombre de archivo o de slice.</summary>
    internal class PideTexto : Form
    {
        private readonly TextBox texto = new TextBox();
        private readonly Button ok = new Button(), cancelar = new Button();

        /// <summary>The text typed, trimmed; read it after the dialog returns OK.</summary>
        public string Valor { get { return texto.Text.Trim(); } }

        private static string T(string t) { return Idioma.T(t); }

        public PideTexto(string titulo, string pregunta, string valor, int maximo)
        {
            Text = titulo;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 124);

            Label etiqueta = new Label { Text = pregunta };
            etiqueta.SetBounds(12, 10, 376, 36);
            texto.SetBounds(12, 50, 376, 24);
            texto.AccessibleName = pregunta;
            // Names on the card are upper case, as in PideNombres.
            texto.CharacterCasing = CharacterCasing.Upper;
            texto.MaxLength = maximo;
            texto.Text = valor;
            ok.Text = T("OK"); ok.DialogResult = DialogResult.OK; ok.SetBounds(216, 86, 84, 27);
            cancelar.Text = T("Cancel"); cancelar.DialogResult = DialogResult.Cancel; cancelar.SetBounds(308, 86, 80, 27);
            Controls.AddRange(new Control[] { etiqueta, texto, ok, cancelar });
            AcceptButton = ok; CancelButton = cancelar;
        }
    }
}
