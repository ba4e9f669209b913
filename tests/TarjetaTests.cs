/*
 * Checks Tarjeta on cards held in byte arrays and on temporary image files. The tests cover
 * refusing cards that are not AR/M or are too short, saving and restoring a whole card, and
 * exporting and importing one slice. The MemoryStream writes into the test's array, so comparing
 * that array with an earlier clone shows exactly what each call changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CpmSd
{
    public class TarjetaTests
    {
        [Fact]
        public void RechazaLoQueNoEsUnaTarjetaArm()
        {
            byte[] sinArm = new byte[Tarjeta.SectoresSlice * 512];
            Assert.Throws<ErrorCpm>(() => Tarjetas.Abrir(sinArm));
            // The refusal happens in the constructor before any write, so the array stays all
            // zeros.
            Assert.DoesNotContain(sinArm, b => b != 0);
            byte[] pequena = Tarjetas.Imagen(1);
            // One sector short gives 16383 sectors, and 16383 / 16384 = 0 whole slices, which
            // Comprobar refuses.
            Array.Resize(ref pequena, pequena.Length - 512);
            Assert.Throws<ErrorCpm>(() => Tarjetas.Abrir(pequena));
        }

        [Fact]
        public void GuardarYRestaurarLaTarjeta()
        {
            byte[] imagen = Tarjetas.Imagen(3);
            Tarjeta t = Tarjetas.Abrir(imagen);
            t.Preparar(1, "UNO");
            t.AbrirSlice(1).Anadir(0, "A.TXT", new byte[] { 1, 2, 3 }, false, DateTime.Now);
            byte[] guardada = (byte[])imagen.Clone();
            string ruta = Tarjetas.Temporal(), corta = Tarjetas.Temporal();
            try
            {
                var avance = new List<int>();
                t.GuardarImagen(ruta, avance.Add);
                Assert.True(guardada.SequenceEqual(File.ReadAllBytes(ruta)));
                // Copiar reports 100 at the end, after both its write pass and its verify pass.
                Assert.Equal(100, avance[avance.Count - 1]);
                Assert.Equal(3, Tarjeta.SlicesDeImagen(ruta));

                // Changing slice 1 after saving lets the restore show that it brings the saved
                // bytes back.
                t.Preparar(1, "OTRO");
                t.RestaurarImagen(ruta, p => { });
                Assert.True(guardada.SequenceEqual(imagen));

                // Una imagen de más slices que la tarjeta no se restaura.
                Tarjeta pequena = Tarjetas.Nueva(2);
                // The file holds 3 slices and this card only 2, so RestaurarImagen refuses before
                // copying anything.
                Assert.Throws<ErrorCpm>(() => pequena.RestaurarImagen(ruta, p => { }));
                File.WriteAllBytes(corta, new byte[600]);
                // 600 bytes hold no whole 8 MiB slice, and the header is all zeros.
                Assert.Throws<ErrorCpm>(() => Tarjeta.SlicesDeImagen(corta));
            }
            finally { File.Delete(ruta); File.Delete(corta); }
        }

        [Fact]
        public void ExportarEImportarUnSlice()
        {
            byte[] imagen = Tarjetas.Imagen(3);
            Tarjeta t = Tarjetas.Abrir(imagen);
            t.Preparar(1, "JUEGOS");
            t.AbrirSlice(1).Anadir(0, "A.COM", new byte[5000], false, DateTime.Now);
            string ruta = Tarjetas.Temporal();
            try
            {
                t.ExportarSlice(1, ruta, p => { });
                Assert.Equal(Tarjeta.SectoresSlice * 512L, new FileInfo(ruta).Length);
                t.ImportarSlice(2, ruta, null, p => { });
                bool p2; string nombre;
                t.Etiqueta(2, out p2, out nombre);
                Assert.Equal("JUEGOS", nombre);
                Assert.Equal(5000, t.AbrirSlice(2).Buscar(0, "A.COM").Bytes);
                t.ImportarSlice(2, ruta, "COPIA", p => { });
                t.Etiqueta(2, out p2, out nombre);
                Assert.Equal("COPIA", nombre);

                // Sólo se importa un archivo de un slice que empiece por AR/M.
                byte[] antes = (byte[])imagen.Clone();
                t.ExportarSlice(0, ruta, p => { });
                // This overwrites the first byte, so the file keeps its 8 MiB but begins with XR/M
                // and fails the header check.
                using (var f = new FileStream(ruta, FileMode.Open)) f.WriteByte((byte)'X');
                Assert.Throws<ErrorCpm>(() => t.ImportarSlice(2, ruta, null, p => { }));
                // A 512-byte file fails the length check before the header is read.
                File.WriteAllBytes(ruta, new byte[512]);
                Assert.Throws<ErrorCpm>(() => t.ImportarSlice(2, ruta, null, p => { }));
                Assert.True(antes.SequenceEqual(imagen));
            }
            finally { File.Delete(ruta); }
        }
    }
}
