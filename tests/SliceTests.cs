/*
 * Exercises Slice on cards held in memory: preparing and naming slices, then adding, extracting,
 * replacing, renaming, setting attributes on and deleting files, and the rules for CP/M names.
 * Most tests check free blocks and free entries after each step. The tests that keep the image
 * array compare it with a clone to show that a refused operation wrote nothing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CpmSd
{
    public class SliceTests
    {
        private static readonly DateTime Fecha = new DateTime(2024, 5, 17, 13, 45, 0);

        private static Slice Preparado(Tarjeta t, int n)
        {
            t.Preparar(n, "JUEGOS");
            return t.AbrirSlice(n);
        }

        private static byte[] Datos(int bytes)
        {
            byte[] d = new byte[bytes];
            // Seeding with the length makes equal lengths give equal bytes, so calling Datos(300)
            // or Datos(10) again rebuilds exactly what was added.
            new Random(bytes).NextBytes(d);
            return d;
        }

        [Fact]
        public void PrepararYNombrarSlices()
        {
            Tarjeta t = Tarjetas.Nueva(3);
            bool p; string nombre;
            t.Etiqueta(2, out p, out nombre);
            Assert.False(p);
            // An unprepared slice of the E5h-filled image still lists no files.
            Assert.Empty(t.AbrirSlice(2).Archivos);

            Slice s = Preparado(t, 2);
            t.Etiqueta(2, out p, out nombre);
            Assert.True(p);
            Assert.Equal("JUEGOS", nombre);
            Assert.True(s.Preparado);
            Assert.Empty(s.Archivos);
            Assert.Equal(2036L * 4096, s.BytesLibres);
            // 1024 entries, less the label at entry 0 and the 256 time-stamp entries that Preparar
            // writes at every fourth entry from entry 3.
            Assert.Equal(1024 - 1 - 256, s.EntradasLibres);

            t.NombrarSlice(2, "UTILIDADES");
            t.Etiqueta(2, out p, out nombre);
            Assert.Equal("UTILIDADES", nombre);
            Assert.True(p);
        }

        [Fact]
        public void AnadirYExtraerConFechaYTamano()
        {
            Slice s = Preparado(Tarjetas.Nueva(2), 1);
            byte[] grande = Datos(100000);
            s.Anadir(0, "LEEME.TXT", Datos(300), false, Fecha);
            s.Anadir(0, "GRANDE.DAT", grande, false, Fecha);
            s.Anadir(3, "LEEME.TXT", new byte[0], false, Fecha);
            s.Anadir(0, "NOTA", new byte[] { (byte)'H', (byte)'I', 0x1A, 0x1A }, false, Fecha);
            s.Releer();

            // User 3's LEEME.TXT is a separate file from user 0's, so the name is listed twice.
            Assert.Equal(new[] { "GRANDE.DAT", "LEEME.TXT", "LEEME.TXT", "NOTA" }, s.Archivos.Select(a => a.Nombre));
            ArchivoCpm g = s.Buscar(0, "GRANDE.DAT");
            Assert.Equal(100000, g.Bytes);
            Assert.Equal(Fecha, g.Fecha);
            Assert.False(g.SoloLectura || g.Sistema || g.Archivado);
            Assert.Equal(grande, s.Extraer(g, true));
            Assert.Equal(Datos(300), s.Extraer(s.Buscar(0, "LEEME.TXT"), true));
            Assert.Equal(0, s.Buscar(3, "LEEME.TXT").Bytes);
            Assert.Null(s.Buscar(3, "NOTA"));
            // 0x1A is the CP/M text end mark: extracting with false keeps all 4 bytes, while with
            // true only HI is expected back.
            Assert.Equal(4, s.Extraer(s.Buscar(0, "NOTA"), false).Length);
            Assert.Equal(2, s.Extraer(s.Buscar(0, "NOTA"), true).Length);
            // 1 + 25 + 0 + 1 bloques; 1 + 4 + 1 + 1 entradas.
            Assert.Equal((2036L - 27) * 4096, s.BytesLibres);
            Assert.Equal(767 - 7, s.EntradasLibres);
        }

        [Fact]
        public void SinSellosNoHayFechas()
        {
            Slice s = Tarjetas.Nueva(1).AbrirSlice(0);
            s.Anadir(0, "CPM3.SYS", Datos(5000), false, Fecha);
            // Slice 0 of the Tarjetas image has an all-E5h directory with no time-stamp entries,
            // so the date is expected to be DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, s.Buscar(0, "CPM3.SYS").Fecha);
            Assert.Equal(5000, s.Buscar(0, "CPM3.SYS").Bytes);
        }

        [Fact]
        public void SustituirSoloCuandoSePideYNoEsDeSoloLectura()
        {
            byte[] imagen = Tarjetas.Imagen(2);
            Tarjeta t = Tarjetas.Abrir(imagen);
            Slice s = Preparado(t, 1);
            s.Anadir(0, "A.COM", Datos(70000), false, Fecha);
            // Without the replace flag, an existing name is refused.
            Assert.Throws<ErrorCpm>(() => s.Anadir(0, "A.COM", Datos(10), false, Fecha));
            s.Anadir(0, "A.COM", Datos(10), true, Fecha);
            Assert.Single(s.Archivos);
            Assert.Equal(Datos(10), s.Extraer(s.Buscar(0, "A.COM"), true));
            // The 70000 bytes took 18 blocks; the 10-byte copy keeps 1 in use, and 2036 - 1 =
            // 2035, so the old blocks were freed.
            Assert.Equal(2035L * 4096, s.BytesLibres);

            s.Atributos(s.Buscar(0, "A.COM"), true, false);
            // The MemoryStream writes into this same array, so comparing it with the clone catches
            // any write made by the refused calls.
            byte[] antes = (byte[])imagen.Clone();
            ArchivoCpm a = s.Buscar(0, "A.COM");
            Assert.Throws<ErrorCpm>(() => s.Anadir(0, "A.COM", Datos(20), true, Fecha));
            Assert.Throws<ErrorCpm>(() => s.Renombrar(a, "B.COM"));
            Assert.Throws<ErrorCpm>(() => s.Borrar(a));
            Assert.True(antes.SequenceEqual(imagen));
        }

        [Fact]
        public void SinSitioNoSeEscribeNada()
        {
            byte[] imagen = Tarjetas.Imagen(2);
            Slice s = Preparado(Tarjetas.Abrir(imagen), 1);
            // 8339456 = 2036 × 4096, which is every free block of a prepared slice.
            s.Anadir(0, "LLENO", Datos(8339456), false, Fecha);
            Assert.Equal(0, s.BytesLibres);
            Assert.Equal(8339456, s.Extraer(s.Buscar(0, "LLENO"), false).Length);
            byte[] antes = (byte[])imagen.Clone();
            Assert.Throws<ErrorCpm>(() => s.Anadir(0, "OTRO", Datos(1), false, Fecha));
            // Refused for its six-letter extension, again without writing anything.
            Assert.Throws<ErrorCpm>(() => s.Anadir(0, "MAL.NOMBRE", Datos(1), false, Fecha));
            Assert.True(antes.SequenceEqual(imagen));
        }

        [Fact]
        public void RenombrarAtributosYBorrarEnTodasLasEntradas()
        {
            Slice s = Preparado(Tarjetas.Nueva(2), 1);
            byte[] d = Datos(70000);
            s.Anadir(0, "GAME.COM", d, false, Fecha);
            s.Anadir(0, "PLAY.COM", Datos(10), false, Fecha);
            // Renaming onto an existing name is refused.
            Assert.Throws<ErrorCpm>(() => s.Renombrar(s.Buscar(0, "GAME.COM"), "PLAY.COM"));
            s.Renombrar(s.Buscar(0, "GAME.COM"), "JUEGO.COM");
            s.Atributos(s.Buscar(0, "JUEGO.COM"), true, true);
            s.Releer();
            ArchivoCpm a = s.Buscar(0, "JUEGO.COM");
            Assert.Null(s.Buscar(0, "GAME.COM"));
            Assert.True(a.SoloLectura && a.Sistema);
            Assert.Equal(d, s.Extraer(a, true));
            Assert.Equal(Fecha, a.Fecha);

            // Read-only is cleared first, because Borrar refuses a read-only file.
            s.Atributos(a, false, true);
            s.Borrar(s.Buscar(0, "JUEGO.COM"));
            s.Releer();
            Assert.Equal(new[] { "PLAY.COM" }, s.Archivos.Select(x => x.Nombre));
            // Only PLAY.COM's single block and single entry stay in use, so every entry of the
            // 70000-byte file was freed.
            Assert.Equal(2035L * 4096, s.BytesLibres);
            Assert.Equal(766, s.EntradasLibres);
        }

        [Fact]
        public void NombresDeCpm()
        {
            string b, e;
            Slice.Partir("A-1$.C_M", out b, out e);
            Assert.Equal("A-1$", b);
            Assert.Equal("C_M", e);
            Slice.Partir("README", out b, out e);
            Assert.Equal("", e);
            // Each of these is refused: an empty name, a missing base, a 9-letter base, a 4-letter
            // extension, two dots, lower case, a space and a wildcard.
            foreach (string malo in new[] { "", ".COM", "NUEVEDIGI.TXT", "A.HTML", "A.B.C", "a.txt", "A B.TXT", "A*.COM" })
                Assert.Throws<ErrorCpm>(() => Slice.Partir(malo, out b, out e));
            // Sugerir is expected to upper-case the name and drop the space and the extension;
            // SugerirExtension cuts to three letters.
            Assert.Equal("MYFILE-1", Slice.Sugerir("my file-1.2"));
            Assert.Equal("HTM", Slice.SugerirExtension(".html"));
            Assert.Equal("", Slice.SugerirExtension(""));
        }
    }
}
