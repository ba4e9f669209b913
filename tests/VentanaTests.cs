/*
 * Drives the main window on a two-slice image file in a temporary folder, reaching private fields
 * and methods by reflection. One test adds a file over an existing one through the window's
 * dialogs. A second runs Program.Main and switches language from the menu. A third checks that
 * every T text in src has a Spanish entry. WinForms timers answer the dialogs and close the
 * windows, because the calls under test block until they close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace CpmSd
{
    /// <summary>The main window with an image file, as the program runs it.</summary>
    public class VentanaTests : IDisposable
    {
        private readonly string carpeta = Tarjetas.Temporal(), imagen;

        public VentanaTests()
        {
            Directory.CreateDirectory(carpeta);
            imagen = Path.Combine(carpeta, "card.img");
            File.WriteAllBytes(imagen, Tarjetas.Imagen(2));
        }

        public void Dispose() { Directory.Delete(carpeta, true); }

        private static T Campo<T>(Ventana v, string nombre)
        {
            // Reads a private instance field of Ventana by name and casts it to the requested
            // type.
            return (T)typeof(Ventana).GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(v);
        }

        private static Ventana Abrir(string imagen)
        {
            var v = new Ventana(imagen, false, false);
            v.Show();
            // Pumps the message loop up to 20 times until the window has set its tarjeta field,
            // and returns either way.
            for (int i = 0; i < 20 && Campo<Tarjeta>(v, "tarjeta") == null; i++) Application.DoEvents();
            return v;
        }

        [Fact]
        public void AnadirSustituyeLoQuePideNombresMarca()
        {
            using (var fs = new FileStream(imagen, FileMode.Open))
            using (var t = new Tarjeta(fs, fs.Length / 512, imagen))
            {
                // The using blocks dispose the Tarjeta, which disposes the FileStream, before the
                // window opens the same file.
                t.Preparar(1, "");
                t.AbrirSlice(1).Anadir(0, "A.TXT", new byte[10], false, DateTime.Now);
            }
            string nuevo = Path.Combine(carpeta, "a.txt");
            File.WriteAllBytes(nuevo, new byte[3000]);

            Ventana v = Abrir(imagen);
            var arbol = Campo<TreeView>(v, "arbol");
            // The selected node is expected to bring up slice 1, where A.TXT already holds 10
            // bytes.
            arbol.SelectedNode = arbol.Nodes[1];
            // Acepta PideNombres si deja copiar; cierra cualquier otro diálogo, como un error.
            var reloj = new Timer { Interval = 50 };
            // A WinForms timer ticks on the UI thread, so it also runs inside any modal dialog's
            // loop while Anadir is running.
            reloj.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != v);
                Button ok = f is PideNombres ? f.Controls.OfType<Button>().First(b => b.DialogResult == DialogResult.OK) : null;
                if (ok != null && ok.Enabled) ok.PerformClick();
                else if (f != null) f.Close();
            };
            reloj.Start();
            typeof(Ventana).GetMethod("Anadir", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, new object[] { new[] { nuevo } });
            reloj.Stop();
            // 3000 bytes means the existing A.TXT was replaced by the contents of a.txt.
            Assert.Equal(3000, Campo<Slice>(v, "slice").Buscar(0, "A.TXT").Bytes);
            v.Close();
        }

        [Fact]
        public void OtroIdiomaReabreLaVentanaConLaMismaImagen()
        {
            string guardado = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CPM-SD", "idioma.txt");
            // The saved language choice is kept so that the finally block can put it back.
            string antes = File.Exists(guardado) ? File.ReadAllText(guardado) : null;
            Idioma.Elegir("en");
            var vistas = new List<string>();
            var reloj = new Timer { Interval = 100 };
            reloj.Tick += delegate
            {
                Ventana v = Application.OpenForms.OfType<Ventana>().FirstOrDefault();
                if (v == null || Campo<Tarjeta>(v, "tarjeta") == null) return;
                vistas.Add(v.MainMenuStrip.Items[0].Text + " " + v.Text);
                // On the first view the test clicks the second item of the fourth menu, which is
                // expected to switch to Spanish; on the next view it closes the window, which ends
                // Main.
                if (vistas.Count == 1) ((ToolStripMenuItem)v.MainMenuStrip.Items[3]).DropDownItems[1].PerformClick();
                else v.Close();
            };
            reloj.Start();
            try
            {
                typeof(Ventana).Assembly.GetType("CpmSd.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { imagen } });
                // Both views show the same image path, first with the English menu and then with
                // the Spanish one.
                Assert.Equal(new[] { "&Card CPM-SD - " + imagen, "&Tarjeta CPM-SD - " + imagen }, vistas);
                Assert.Equal("es", File.ReadAllText(guardado));
            }
            finally
            {
                reloj.Stop();
                Idioma.Elegir("en");
                if (antes != null) File.WriteAllText(guardado, antes); else File.Delete(guardado);
            }
        }

        [Fact]
        public void CadaTextoTieneSuTraduccion()
        {
            var espanol = (Dictionary<string, string>)typeof(Idioma).GetField("espanol", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Goes four levels up from the test's output folder to reach the sources.
            string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
            // Each T literal, escaped quotes included, is unescaped and must be a key of espanol;
            // m.Value names the failing call in the assertion message.
            foreach (string f in Directory.GetFiles(src, "*.cs"))
                foreach (Match m in Regex.Matches(File.ReadAllText(f), @"\bT\(""((?:[^""\\]|\\.)*)""\)"))
                    Assert.True(espanol.ContainsKey(Regex.Unescape(m.Groups[1].Value)), m.Value);
        }
    }
}
