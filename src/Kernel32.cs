/*
 * The Windows calls that reach the disks: CreateFile on \\.\PhysicalDriveN and DeviceIoControl.
 * Off Windows, stubs/Kernel32.cs is built in this file's place.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CpmSd
{
    internal static class Kernel32
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string nombre, uint acceso, uint compartir, IntPtr seguridad, uint creacion, uint opciones, IntPtr plantilla);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle disco, uint codigo, byte[] entrada, int bytesEntrada, byte[] salida, int bytesSalida, out int devueltos, IntPtr solapado);
    }
}
