/*
 * STAND-IN for the Windows disks: the same members as src/Kernel32.cs, built in its place off
 * Windows. Each file in the folder named by the environment variable CPMSD_DISCOS is served as a
 * disk: its name gives the drive number and its extension the bus, as in PhysicalDrive1.sd or
 * PhysicalDrive2.vhd (extensions: ata, sata, usb, sd, mmc, vhd, vhdx). CreateFile with no access
 * gives a handle for DeviceIoControl, which answers with the descriptor (no vendor, the file name
 * as product, the bus) and the file's length, as Windows would; with access it opens the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CpmSd
{
    internal static class Kernel32
    {
        private static readonly Dictionary<string, int> buses = new Dictionary<string, int> {
            { ".ata", 3 }, { ".sata", 0x0B }, { ".usb", 7 }, { ".sd", 0x0C }, { ".mmc", 0x0D }, { ".vhd", 0x0E }, { ".vhdx", 0x0F } };

        /// <summary>The file that serves as \\.\PhysicalDriveN, or null.</summary>
        private static string Archivo(string nombre)
        {
            string carpeta = Environment.GetEnvironmentVariable("CPMSD_DISCOS");
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) return null;
            foreach (string f in Directory.GetFiles(carpeta))
                if (@"\\.\" + Path.GetFileNameWithoutExtension(f) == nombre && buses.ContainsKey(Path.GetExtension(f).ToLowerInvariant())) return f;
            return null;
        }

        public static SafeFileHandle CreateFile(string nombre, uint acceso, uint compartir, IntPtr seguridad, uint creacion, uint opciones, IntPtr plantilla)
        {
            string f = Archivo(nombre);
            if (f == null) return new SafeFileHandle(new IntPtr(-1), false);
            // Sin acceso: un asa sólo para preguntar, que lleva el número de unidad.
            if (acceso == 0) return new SafeFileHandle(new IntPtr(1 + int.Parse(nombre.Substring(@"\\.\PhysicalDrive".Length))), false);
            var fs = new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            // El asa pasa a quien la pide: este FileStream no la cierra al recogerse.
            GC.SuppressFinalize(fs);
            return fs.SafeFileHandle;
        }

        public static bool DeviceIoControl(SafeFileHandle disco, uint codigo, byte[] entrada, int bytesEntrada, byte[] salida, int bytesSalida, out int devueltos, IntPtr solapado)
        {
            devueltos = 0;
            string f = Archivo(@"\\.\PhysicalDrive" + (disco.DangerousGetHandle().ToInt32() - 1));
            if (f == null) return false;
            Array.Clear(salida, 0, bytesSalida);
            if (codigo == 0x7405C)
            {
                BitConverter.GetBytes(new FileInfo(f).Length).CopyTo(salida, 0);
                devueltos = 8;
                return true;
            }
            // STORAGE_DEVICE_DESCRIPTOR: producto en el byte 16, bus en el 28, textos desde el 40.
            byte[] producto = Encoding.ASCII.GetBytes(Path.GetFileName(f));
            devueltos = 40 + producto.Length + 1;
            BitConverter.GetBytes(devueltos).CopyTo(salida, 4);
            BitConverter.GetBytes(40).CopyTo(salida, 16);
            BitConverter.GetBytes(buses[Path.GetExtension(f).ToLowerInvariant()]).CopyTo(salida, 28);
            producto.CopyTo(salida, 40);
            return true;
        }
    }
}
