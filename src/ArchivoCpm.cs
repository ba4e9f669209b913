/*
 * One file of a slice as the directory describes it: a user area and an 8.3 name, with the size,
 * attributes and date read from its entries. Slice builds these each time it reads its directory.
 */
using System;

namespace CpmSd
{
    /// <summary>Un archivo de CP/M: usuario, nombre, tamaño, atributos y fecha.</summary>
    internal class ArchivoCpm
    {
        public int Usuario;
        public string Base;
        public string Extension;
        public int Bytes;
        public bool SoloLectura, Sistema, Archivado;
        /// <summary>
        /// The update stamp, else the create stamp; DateTime.MinValue when the file has no date.
        /// </summary>
        public DateTime Fecha;

        /// <summary>"BASE.EXT", or "BASE" when there is no extension.</summary>
        public string Nombre { get { return Extension == "" ? Base : Base + "." + Extension; } }
    }
}
