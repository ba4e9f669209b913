/*
 * An AR/M card on a stream (a disk or an image file): a row of slices of 8 MiB, read and written in
 * whole 512-byte sectors at sector offsets, since a raw disk accepts nothing else. Each slice
 * begins with a header sector ("AR/M" when prepared, then its name) and its reserved area; its
 * directory and files are Slice's. Whole cards and single slices are copied to and from image
 * files, and every copy is read back on both sides and compared.
 */
using System;
using System.IO;
using System.Text;

namespace CpmSd
{
    /// <summary>Una tarjeta de AR/M abierta, de un disco o de una imagen.</summary>
    internal class Tarjeta : IDisposable
    {
        /// <summary>Sectors in a slice: 8 MiB.</summary>
        public const int SectoresSlice = 16384;
        private readonly Stream disco;

        /// <summary>The image path or the disk's text, shown in the window's title.</summary>
        public readonly string Origen;
        /// <summary>Whole slices on the card; sectors after the last one are not used.</summary>
        public readonly int Slices;
        public long SectoresImagen { get { return (long)Slices * SectoresSlice; } }

        private static string T(string t) { return Idioma.T(t); }

        /// <summary>
        /// Refuses, before writing anything, a card that does not begin with "AR/M" or holds no
        /// whole slice.
        /// </summary>
        public Tarjeta(Stream disco, long sectores, string origen)
        {
            this.disco = disco;
            Origen = origen;
            Slices = (int)(sectores / SectoresSlice);
            Comprobar(Leer(0, 1), Slices, origen);
        }

        private static void Comprobar(byte[] cabecera, long slices, string origen)
        {
            if (slices == 0 || !EsArm(cabecera))
                throw new ErrorCpm(string.Format(T("{0} does not hold an AR/M card."), origen));
        }

        private static bool EsArm(byte[] s) { return Encoding.ASCII.GetString(s, 0, 4) == "AR/M"; }

        private static long Sector(int n) { return (long)n * SectoresSlice; }

        internal byte[] Leer(long sector, int cuantos)
        {
            byte[] b = new byte[cuantos * 512];
            Leer(disco, sector, b, b.Length);
            return b;
        }

        private static void Leer(Stream s, long sector, byte[] b, int bytes)
        {
            s.Position = sector * 512;
            int hecho = 0, n;
            while (hecho < bytes && (n = s.Read(b, hecho, bytes - hecho)) > 0) hecho += n;
        }

        internal void Escribir(long sector, byte[] b)
        {
            disco.Position = sector * 512;
            disco.Write(b, 0, b.Length);
            disco.Flush();
        }

        public Slice AbrirSlice(int n) { return new Slice(this, n); }

        /// <summary>Reads the slice's header: whether it says "AR/M", and its name.</summary>
        public void Etiqueta(int n, out bool preparado, out string nombre)
        {
            byte[] s = Leer(Sector(n), 1);
            preparado = EsArm(s);
            nombre = Encoding.ASCII.GetString(s, 4, 16).TrimEnd(' ', '\0');
        }

        public void NombrarSlice(int n, string nombre) { Cabecera(n, nombre, false); }

        private void Cabecera(int n, string nombre, bool preparar)
        {
            byte[] s = Leer(Sector(n), 1);
            if (preparar) Encoding.ASCII.GetBytes("AR/M", 0, 4, s, 0);
            Encoding.ASCII.GetBytes(nombre.PadRight(16).Substring(0, 16), 0, 16, s, 4);
            Escribir(Sector(n), s);
        }

        /// <summary>
        /// Writes an empty directory (the label, a time-stamp entry in every fourth entry, the rest
        /// free), then the header.
        /// </summary>
        public void Preparar(int n, string nombre)
        {
            byte[] dir = new byte[Slice.Entradas * 32];
            for (int i = 0; i < dir.Length; i++) dir[i] = 0xE5;
            for (int o = 3 * 32; o < dir.Length; o += 4 * 32)
            {
                Array.Clear(dir, o, 32);
                dir[o] = 0x21;
            }
            Array.Clear(dir, 0, 32);
            for (int i = 0; i < 12; i++) dir[i] = 0x20;
            dir[12] = 0x31;   // etiqueta, sellos de creación y de cambio
            Escribir(Sector(n) + Slice.SectorDirectorio, dir);
            Cabecera(n, nombre, true);
        }

        private static FileStream AbrirImagen(string ruta)
        {
            return new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>Whole slices in an image that begins with "AR/M"; ErrorCpm otherwise.</summary>
        public static int SlicesDeImagen(string ruta)
        {
            using (FileStream f = AbrirImagen(ruta)) return SlicesDe(f, ruta);
        }

        private static int SlicesDe(Stream f, string ruta)
        {
            byte[] b = new byte[512];
            Leer(f, 0, b, b.Length);
            long slices = f.Length / (SectoresSlice * 512L);
            Comprobar(b, slices, ruta);
            return (int)slices;
        }

        public void GuardarImagen(string ruta, Action<int> progreso)
        {
            using (var f = new FileStream(ruta, FileMode.Create, FileAccess.ReadWrite))
                Copiar(disco, 0, f, 0, SectoresImagen, progreso);
        }

        public void RestaurarImagen(string ruta, Action<int> progreso)
        {
            using (FileStream f = AbrirImagen(ruta))
            {
                int n = SlicesDe(f, ruta);
                if (n > Slices) throw new ErrorCpm(string.Format(T("The image has {0} slices and the card only {1}."), n, Slices));
                Copiar(f, 0, disco, 0, Sector(n), progreso);
            }
        }

        public void ExportarSlice(int n, string ruta, Action<int> progreso)
        {
            using (var f = new FileStream(ruta, FileMode.Create, FileAccess.ReadWrite))
                Copiar(disco, Sector(n), f, 0, SectoresSlice, progreso);
        }

        /// <summary>
        /// Writes a slice file (8 MiB beginning with "AR/M") over slice n; nombre, unless null,
        /// replaces the name it brings.
        /// </summary>
        public void ImportarSlice(int n, string ruta, string nombre, Action<int> progreso)
        {
            using (FileStream f = AbrirImagen(ruta))
            {
                if (f.Length != SectoresSlice * 512L) throw new ErrorCpm(string.Format(T("{0} is not a slice: a slice file has 8 MiB."), ruta));
                SlicesDe(f, ruta);
                Copiar(f, 0, disco, Sector(n), SectoresSlice, progreso);
            }
            if (nombre != null) NombrarSlice(n, nombre);
        }

        /// <summary>
        /// Copies sectores sectors 1 MiB at a time, then reads both sides back and compares them;
        /// progreso goes from 0 to 100 over both passes.
        /// </summary>
        private static void Copiar(Stream de, long desde, Stream a, long hacia, long sectores, Action<int> progreso)
        {
            byte[] b = new byte[2048 * 512], c = new byte[b.Length];
            for (int pasada = 0; pasada < 2; pasada++)
            {
                for (long s = 0; s < sectores; s += 2048)
                {
                    progreso((int)((pasada * sectores + s) * 50 / sectores));
                    int bytes = (int)Math.Min(2048, sectores - s) * 512;
                    Leer(de, desde + s, b, bytes);
                    if (pasada == 0)
                    {
                        a.Position = (hacia + s) * 512;
                        a.Write(b, 0, bytes);
                        continue;
                    }
                    Leer(a, hacia + s, c, bytes);
                    for (int i = 0; i < bytes; i++)
                        if (b[i] != c[i]) throw new ErrorCpm(T("The copy does not match the original: the card or the file may be damaged."));
                }
                a.Flush();
            }
            progreso(100);
        }

        public void Dispose() { disco.Dispose(); }
    }
}
