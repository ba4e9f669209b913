/*
 * The disks that Windows shows as \\.\PhysicalDrive0 to 31. Listar asks each for its descriptor
 * (bus, vendor and product) and its length, and keeps the card disks (USB, SD, MMC) or the
 * virtual ones (attached VHDs). Abrir opens a listed disk for reading and writing as the stream of
 * a Tarjeta, which refuses a disk without AR/M before anything is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CpmSd
{
    /// <summary>Un disco de Windows, como lo muestra la lista de EligeDisco.</summary>
    internal class Disco
    {
        public int Numero;
        public string Modelo;
        public long Bytes;

        /// <summary>The list text, also the Origen of the card opened from it.</summary>
        public override string ToString()
        {
            return string.Format(Idioma.T("Disk {0}: {1} ({2:N0} MB)"), Numero, Modelo, Bytes / 1048576);
        }
    }

    internal static class Discos
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400, IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;
        private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ_WRITE = 3, OPEN_EXISTING = 3;

        private static string Ruta(int n) { return @"\\.\PhysicalDrive" + n; }

        public static List<Disco> Listar(bool virtuales)
        {
            var discos = new List<Disco>();
            for (int n = 0; n < 32; n++)
                using (SafeFileHandle h = Kernel32.CreateFile(Ruta(n), 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    // Consulta estándar (0) de la propiedad del dispositivo (0).
                    byte[] consulta = new byte[12], d = new byte[1024], largo = new byte[8];
                    int devueltos;
                    if (h.IsInvalid
                        || !Kernel32.DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, consulta, consulta.Length, d, d.Length, out devueltos, IntPtr.Zero)
                        || !Kernel32.DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, null, 0, largo, largo.Length, out devueltos, IntPtr.Zero))
                        continue;
                    // Bus: USB 7, SD 0Ch, MMC 0Dh; Virtual 0Eh, FileBackedVirtual 0Fh.
                    int bus = BitConverter.ToInt32(d, 28);
                    if (virtuales ? bus != 0x0E && bus != 0x0F : bus != 7 && bus != 0x0C && bus != 0x0D) continue;
                    discos.Add(new Disco { Numero = n, Modelo = (Cadena(d, 12) + " " + Cadena(d, 16)).Trim(), Bytes = BitConverter.ToInt64(largo, 0) });
                }
            return discos;
        }

        /// <summary>The descriptor's string whose offset is at campo; "" for none.</summary>
        private static string Cadena(byte[] d, int campo)
        {
            int o = BitConverter.ToInt32(d, campo);
            if (o <= 0 || o >= d.Length) return "";
            int fin = Array.IndexOf(d, (byte)0, o);
            return Encoding.ASCII.GetString(d, o, (fin < 0 ? d.Length : fin) - o).Trim();
        }

        public static Tarjeta Abrir(Disco disco, bool virtuales)
        {
            if (!Listar(virtuales).Exists(delegate (Disco d) { return d.Numero == disco.Numero && d.Bytes == disco.Bytes; }))
                throw new ErrorCpm(string.Format(T("{0} is no longer there. Press Refresh."), disco));
            SafeFileHandle h = Kernel32.CreateFile(Ruta(disco.Numero), GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (h.IsInvalid) throw new ErrorCpm(string.Format(T("Cannot open {0}: {1}"), disco, new Win32Exception().Message));
            // Búfer de un sector: lecturas y escrituras de sectores enteros van directas al disco.
            var fs = new FileStream(h, FileAccess.ReadWrite, 512);
            try { return new Tarjeta(fs, disco.Bytes / 512, disco.ToString()); }
            catch { fs.Dispose(); throw; }
        }

        private static string T(string t) { return Idioma.T(t); }
    }
}
