/*
 * The program's two languages. Every visible text is written in English in the code and goes
 * through T, which gives its Spanish text while Spanish is in use. The choice is kept in a small
 * file in the user's application-data folder; with none saved, the system's UI language decides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CpmSd
{
    /// <summary>El idioma en uso ("en" o "es") y los textos en español.</summary>
    internal static class Idioma
    {
        private static readonly string archivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CPM-SD", "idioma.txt");

        /// <summary>"en" or "es".</summary>
        public static string Actual { get; private set; }

        static Idioma()
        {
            try { Actual = File.ReadAllText(archivo).Trim(); }
            catch (IOException) { }
            if (Actual != "en" && Actual != "es")
                Actual = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
        }

        public static string T(string texto)
        {
            string es;
            return Actual == "es" && espanol.TryGetValue(texto, out es) ? es : texto;
        }

        /// <summary>Sets the language and keeps it for the next start.</summary>
        public static void Elegir(string codigo)
        {
            Actual = codigo;
            Directory.CreateDirectory(Path.GetDirectoryName(archivo));
            File.WriteAllText(archivo, codigo);
        }

        private static readonly Dictionary<string, string> espanol = new Dictionary<string, string> {
            // Ventana
            { "&Card", "&Tarjeta" },
            { "Open &card...", "Abrir &tarjeta..." },
            { "Open &image...", "Abrir &imagen..." },
            { "&Refresh", "&Actualizar" },
            { "&Save to an image...", "&Guardar en una imagen..." },
            { "Res&tore from an image...", "&Restaurar desde una imagen..." },
            { "E&xit", "&Salir" },
            { "&Slice", "&Slice" },
            { "&Prepare or empty...", "&Preparar o vaciar..." },
            { "&Name...", "&Nombrar..." },
            { "&Export to a file...", "&Exportar a un archivo..." },
            { "&Import from a file...", "&Importar de un archivo..." },
            { "&Files", "&Archivos" },
            { "&Add from Windows...", "&Añadir desde Windows..." },
            { "&Extract to Windows...", "&Extraer a Windows..." },
            { "Re&name...", "Cambiar &nombre..." },
            { "&Delete", "&Borrar" },
            { "&Read-only", "Sólo &lectura" },
            { "&System", "&Sistema" },
            { "Remove the 1Ah filling when extracting", "Quitar el relleno 1Ah al extraer" },
            { "&Help", "A&yuda" },
            { "&About CPM-SD...", "&Acerca de CPM-SD..." },
            { "Open card", "Abrir tarjeta" },
            { "Add", "Añadir" },
            { "Extract", "Extraer" },
            { "Rename", "Cambiar nombre" },
            { "Delete", "Borrar" },
            { "Prepare slice", "Preparar slice" },
            { "Slices", "Slices" },
            { "User:", "Usuario:" },
            { "User area", "Área de usuario" },
            { "Files", "Archivos" },
            { "Name", "Nombre" },
            { "Size", "Tamaño" },
            { "Attributes", "Atributos" },
            { "Date", "Fecha" },
            { "Extract...", "Extraer..." },
            { "Rename...", "Cambiar nombre..." },
            { "CPM-SD: card manager for AR/M {0}\n{1}\n\nAR/M is MIT licensed. CP/M 3 is by Digital Research, distributed with permission of DRDOS, Inc.: see NOTICE.txt.",
              "CPM-SD: gestor de tarjetas de AR/M {0}\n{1}\n\nAR/M tiene licencia MIT. CP/M 3 es de Digital Research y se distribuye con permiso de DRDOS, Inc.: véase NOTICE.txt." },
            { "Open an image of a card", "Abrir la imagen de una tarjeta" },
            { "Card images (*.img;*.dsk)|*.img;*.dsk|All files (*.*)|*.*", "Imágenes de tarjeta (*.img;*.dsk)|*.img;*.dsk|Todos los archivos (*.*)|*.*" },
            { "Open a card or an image. You can drag files here from Windows.", "Abra una tarjeta o una imagen. Puede arrastrar aquí archivos desde Windows." },
            { "Open a card or an image. CPM-SD was started as administrator, so Windows does not let you drag files here: use Add.",
              "Abra una tarjeta o una imagen. CPM-SD se ha iniciado como administrador, así que Windows no deja arrastrar archivos aquí: use Añadir." },
            { "Slice {0}", "Slice {0}" },
            { " (not prepared)", " (sin preparar)" },
            { "Read-only", "Sólo lectura" },
            { "System", "Sistema" },
            { "Archive", "Archivado" },
            { "This slice is not prepared. Use Prepare slice to use it.", "Este slice no está preparado. Use Preparar slice para usarlo." },
            { "{0} files in user {1}, {2} in the slice. {3:N0} KB free, {4} of {5} directory entries free.",
              "{0} archivos en el usuario {1}, {2} en el slice. {3:N0} KB libres, {4} de {5} entradas de directorio libres." },
            { "Copy files to the card", "Copiar archivos a la tarjeta" },
            { "First open a card or an image and choose a prepared slice.", "Abra antes una tarjeta o una imagen y elija un slice preparado." },
            { ": folders are not copied", ": las carpetas no se copian" },
            { ": larger than a slice", ": mayor que un slice" },
            { "These cannot be copied:", "Estos no se pueden copiar:" },
            { "Copying {0}...", "Copiando {0}..." },
            { "{0} of {1} copied. {2}", "{0} de {1} copiados. {2}" },
            { "Folder to extract {0} file(s) to:", "Carpeta a la que extraer {0} archivo(s):" },
            { "{0} already exists. Replace it?", "{0} ya existe. ¿Sustituirlo?" },
            { "{0} file(s) extracted to {1}", "{0} archivo(s) extraídos en {1}" },
            { "Rename {0}", "Cambiar el nombre de {0}" },
            { "New name, up to 8 characters. Extension: {0}", "Nombre nuevo, hasta 8 caracteres. Extensión: {0}" },
            { "none", "ninguna" },
            { "Delete {0}?", "¿Borrar {0}?" },
            { "Delete {0} files?", "¿Borrar {0} archivos?" },
            { "CPM3.SYS is the system: without it the card will NOT start.", "CPM3.SYS es el sistema: sin él la tarjeta NO arrancará." },
            { "Slice {0} is already prepared. EVERYTHING in it will be erased. Continue?", "El slice {0} ya está preparado. Se borrará TODO lo que tiene. ¿Seguir?" },
            { "Prepare slice {0}", "Preparar el slice {0}" },
            { "Name, optional, up to 16 characters:", "Nombre, opcional, hasta 16 caracteres:" },
            { "Name slice {0}", "Nombrar el slice {0}" },
            { "Name, up to 16 characters:", "Nombre, hasta 16 caracteres:" },
            { "Images (*.img)|*.img|All files (*.*)|*.*", "Imágenes (*.img)|*.img|Todos los archivos (*.*)|*.*" },
            { "Save the card to an image", "Guardar la tarjeta en una imagen" },
            { "Saving the card...", "Guardando la tarjeta..." },
            { "Card saved and checked: {0} ({1:N0} MB).", "Tarjeta guardada y comprobada: {0} ({1:N0} MB)." },
            { "Restore the card from an image", "Restaurar la tarjeta desde una imagen" },
            { "EVERYTHING on {0} will be replaced by {1}, with {2} slices. This cannot be undone.\n\nContinue?",
              "TODO lo que hay en {0} se sustituirá por {1}, con {2} slices. No se puede deshacer.\n\n¿Seguir?" },
            { "Restoring the card...", "Restaurando la tarjeta..." },
            { "Card restored and checked from {0}.", "Tarjeta restaurada y comprobada desde {0}." },
            { "Export slice {0}", "Exportar el slice {0}" },
            { "Exporting slice {0}...", "Exportando el slice {0}..." },
            { "Slice {0} saved and checked: {1}.", "Slice {0} guardado y comprobado: {1}." },
            { "Import a file to slice {0}", "Importar un archivo al slice {0}" },
            { "Name, optional, up to 16 characters. Empty keeps the one in the file:", "Nombre, opcional, hasta 16 caracteres. Vacío conserva el del archivo:" },
            { "Importing to slice {0}...", "Importando al slice {0}..." },
            { "Slice {0} imported and checked from {1}.", "Slice {0} importado y comprobado desde {1}." },
            // EligeDisco, PideNombres, PideTexto
            { "Open a virtual disk", "Abrir un disco virtual" },
            { "Open a card", "Abrir una tarjeta" },
            { "Cards", "Tarjetas" },
            { "Refresh", "Actualizar" },
            { "Open", "Abrir" },
            { "Cancel", "Cancelar" },
            { "OK", "Aceptar" },
            { "No card found. Connect it and press Refresh.", "No se ha encontrado ninguna tarjeta. Conéctela y pulse Actualizar." },
            { "Only USB and card disks are listed. A disk without AR/M is refused without touching it.",
              "Sólo se muestran discos USB y de tarjeta. Un disco sin AR/M se rechaza sin tocarlo." },
            { "Cannot read the list of disks: {0}", "No se puede leer la lista de discos: {0}" },
            { "Copy to slice {0}, user {1}", "Copiar al slice {0}, usuario {1}" },
            { "CP/M names have up to 8 characters. The extension comes from the file and cannot be changed.",
              "Los nombres de CP/M tienen hasta 8 caracteres. La extensión viene del archivo y no se puede cambiar." },
            { "Files to copy", "Archivos que copiar" },
            { "File in Windows", "Archivo en Windows" },
            { "Ext.", "Ext." },
            { "Status", "Estado" },
            { "Copy", "Copiar" },
            { "Ready", "Listo" },
            { "Same name as another file", "Mismo nombre que otro archivo" },
            { "Exists and is read-only", "Existe y es de sólo lectura" },
            { "Replaces the file on the card", "Sustituye al archivo de la tarjeta" },
            { "{0} file(s), {1:N0} KB needed, {2:N0} KB free in this slice.", "{0} archivo(s), {1:N0} KB necesarios, {2:N0} KB libres en este slice." },
            // Tarjeta, Slice, Discos
            { "Disk {0}: {1} ({2:N0} MB)", "Disco {0}: {1} ({2:N0} MB)" },
            { "{0} is no longer there. Press Refresh.", "{0} ya no está. Pulse Actualizar." },
            { "Cannot open {0}: {1}", "No se puede abrir {0}: {1}" },
            { "{0} does not hold an AR/M card.", "{0} no contiene una tarjeta de AR/M." },
            { "The image has {0} slices and the card only {1}.", "La imagen tiene {0} slices y la tarjeta sólo {1}." },
            { "{0} is not a slice: a slice file has 8 MiB.", "{0} no es un slice: el archivo de un slice tiene 8 MiB." },
            { "The copy does not match the original: the card or the file may be damaged.", "La copia no coincide con el original: la tarjeta o el archivo pueden estar dañados." },
            { "{0} is read-only.", "{0} es de sólo lectura." },
            { "{0} already exists in user {1}.", "{0} ya existe en el usuario {1}." },
            { "There is no room for {0} in slice {1}.", "No cabe {0} en el slice {1}." },
            { "The name is empty.", "El nombre está vacío." },
            { "A name has one dot at most.", "Un nombre tiene un punto como mucho." },
            { "The name has more than 8 characters.", "El nombre tiene más de 8 caracteres." },
            { "The extension has more than 3 characters.", "La extensión tiene más de 3 caracteres." },
            { "CP/M does not accept '{0}' in a name.", "CP/M no admite '{0}' en un nombre." },
        };
    }
}
