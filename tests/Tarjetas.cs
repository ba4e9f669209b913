/*
 * Builds AR/M cards in memory for the tests, as the README's image: every byte E5h but the card's
 * header, so slice 0 is prepared with an empty directory without time stamps and the rest are not.
 */
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CpmSd
{
    internal static class Tarjetas
    {
        public static byte[] Imagen(int slices)
        {
            byte[] b = new byte[slices * Tarjeta.SectoresSlice * 512];
            for (int i = 0; i < b.Length; i++) b[i] = 0xE5;
            Encoding.ASCII.GetBytes("AR/M".PadRight(20), 0, 20, b, 0);
            return b;
        }

        public static Tarjeta Nueva(int slices) { return Abrir(Imagen(slices)); }

        public static Tarjeta Abrir(byte[] imagen) { return new Tarjeta(new MemoryStream(imagen), imagen.Length / 512, "memoria"); }

        public static string Temporal() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }
    }
}
