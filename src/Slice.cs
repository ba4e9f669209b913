/*
 * One slice of an AR/M card as a CP/M 3 disk: after the 16 KiB reserved area come 2044 blocks of
 * 4 KiB, the first eight holding the directory of 1024 entries of 32 bytes. The directory is kept
 * in memory, each change is made on a copy that is written back whole, and Archivos is rebuilt
 * from it every time. A file is one or more entries of the same user and name, each holding up to
 * eight blocks (two logical extents of 16 KiB); dates come from the time-stamp entry (SFCB) that
 * follows every three entries, when the directory has them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CpmSd
{
    /// <summary>Un slice de la tarjeta: su directorio y sus archivos.</summary>
    internal class Slice
    {
        public const int Entradas = 1024;
        /// <summary>The directory's first sector within the slice, after the reserved area.</summary>
        public const int SectorDirectorio = 32;
        private const int PrimerBloque = 8, Bloques = 2044;
        private const byte Libre = 0xE5, Sellos = 0x21;
        // Caracteres que CP/M admite en un nombre, además de letras y cifras.
        private const string Validos = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!#$%&'-@^_`{}~";
        private static readonly DateTime Dia0 = new DateTime(1977, 12, 31);

        private readonly Tarjeta tarjeta;
        private byte[] dir;

        public readonly int Numero;
        public bool Preparado { get; private set; }
        /// <summary>One file per user and name, sorted by name; none when not prepared.</summary>
        public List<ArchivoCpm> Archivos { get; private set; }
        public long BytesLibres { get; private set; }
        public int EntradasLibres { get; private set; }

        private static string T(string t) { return Idioma.T(t); }

        internal Slice(Tarjeta tarjeta, int numero)
        {
            this.tarjeta = tarjeta;
            Numero = numero;
            Releer();
        }

        private long Sector(int bloque) { return (long)Numero * Tarjeta.SectoresSlice + SectorDirectorio + bloque * 8; }

        public void Releer()
        {
            bool preparado; string nombre;
            tarjeta.Etiqueta(Numero, out preparado, out nombre);
            Preparado = preparado;
            dir = preparado ? tarjeta.Leer(Sector(0), Entradas / 16) : new byte[0];
            Analizar();
        }

        private void Analizar()
        {
            var grupos = new Dictionary<string, List<int>>();
            EntradasLibres = 0;
            for (int o = 0; o < dir.Length; o += 32)
            {
                if (dir[o] == Libre) EntradasLibres++;
                if (dir[o] > 15) continue;
                List<int> l;
                if (!grupos.TryGetValue(Clave(dir, o), out l)) grupos.Add(Clave(dir, o), l = new List<int>());
                l.Add(o);
            }
            Archivos = new List<ArchivoCpm>();
            foreach (List<int> l in grupos.Values) Archivos.Add(Archivo(Ordenar(l)));
            Archivos.Sort(delegate (ArchivoCpm x, ArchivoCpm y) { return string.CompareOrdinal(x.Nombre, y.Nombre); });
            BytesLibres = dir.Length == 0 ? 0 : (long)Libres(dir).Count * 4096;
        }

        /// <summary>User and name of an entry, the attribute bits dropped: 12 characters.</summary>
        private static string Clave(byte[] d, int o)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++) sb.Append((char)(d[o + i] & 0x7F));
            return sb.ToString();
        }

        private static string Clave(ArchivoCpm a) { return (char)a.Usuario + a.Base.PadRight(8) + a.Extension.PadRight(3); }

        /// <summary>The extent number, S2 x 32 + EX.</summary>
        private int Extent(int o) { return dir[o + 14] * 32 + (dir[o + 12] & 31); }

        private List<int> Ordenar(List<int> l)
        {
            l.Sort(delegate (int x, int y) { return Extent(x).CompareTo(Extent(y)); });
            return l;
        }

        /// <summary>The offsets of the file's entries, in extent order.</summary>
        private List<int> EntradasDe(ArchivoCpm a)
        {
            var l = new List<int>();
            string clave = Clave(a);
            for (int o = 0; o < dir.Length; o += 32)
                if (dir[o] <= 15 && Clave(dir, o) == clave) l.Add(o);
            return Ordenar(l);
        }

        private ArchivoCpm Archivo(List<int> l)
        {
            int o = l[0], u = l[l.Count - 1];
            string clave = Clave(dir, o);
            var a = new ArchivoCpm();
            a.Usuario = dir[o];
            a.Base = clave.Substring(1, 8).TrimEnd();
            a.Extension = clave.Substring(9, 3).TrimEnd();
            a.SoloLectura = dir[o + 9] >= 0x80;
            a.Sistema = dir[o + 10] >= 0x80;
            a.Archivado = dir[o + 11] >= 0x80;
            // Registros: los del último extent lógico más 128 por cada uno anterior.
            a.Bytes = (Extent(u) * 128 + dir[u + 15]) * 128 - (dir[u + 13] != 0 ? 128 - dir[u + 13] : 0);
            a.Fecha = DateTime.MinValue;
            int s = o / 32 | 3, f = s * 32 + 1 + 10 * (o / 32 & 3);
            if (Extent(o) <= 1 && dir[s * 32] == Sellos)
                a.Fecha = Sello(f + 4) != DateTime.MinValue ? Sello(f + 4) : Sello(f);
            return a;
        }

        /// <summary>A stamp: day number (1 = 1 January 1978), hour and minute in BCD.</summary>
        private DateTime Sello(int o)
        {
            int dia = BitConverter.ToUInt16(dir, o);
            if (dia == 0) return DateTime.MinValue;
            return Dia0.AddDays(dia).AddHours(DeBcd(dir[o + 2])).AddMinutes(DeBcd(dir[o + 3]));
        }

        private static int DeBcd(byte b) { return (b >> 4) * 10 + (b & 15); }
        private static byte ABcd(int n) { return (byte)(n / 10 * 16 + n % 10); }

        /// <summary>The file blocks that no file entry names, lowest first.</summary>
        private static List<int> Libres(byte[] d)
        {
            bool[] usado = new bool[Bloques];
            for (int o = 0; o < d.Length; o += 32)
                for (int j = 0; d[o] <= 15 && j < 8; j++)
                {
                    int b = BitConverter.ToUInt16(d, o + 16 + 2 * j);
                    if (b < Bloques) usado[b] = true;
                }
            var l = new List<int>();
            for (int b = PrimerBloque; b < Bloques; b++) if (!usado[b]) l.Add(b);
            return l;
        }

        private void Guardar(byte[] nuevo)
        {
            tarjeta.Escribir(Sector(0), nuevo);
            dir = nuevo;
            Analizar();
        }

        public ArchivoCpm Buscar(int usuario, string nombre)
        {
            foreach (ArchivoCpm a in Archivos)
                if (a.Usuario == usuario && a.Nombre == nombre) return a;
            return null;
        }

        private static void Escribible(ArchivoCpm a)
        {
            if (a.SoloLectura) throw new ErrorCpm(string.Format(T("{0} is read-only."), a.Nombre));
        }

        private void NoExiste(int usuario, string nombre)
        {
            if (Buscar(usuario, nombre) != null) throw new ErrorCpm(string.Format(T("{0} already exists in user {1}."), nombre, usuario));
        }

        /// <summary>
        /// Copies data into the lowest free blocks, the last record filled with 1Ah, and dates it
        /// where the directory has time stamps. An existing file is replaced only with sustituir.
        /// </summary>
        public void Anadir(int usuario, string nombre, byte[] datos, bool sustituir, DateTime fecha)
        {
            string b, e;
            Partir(nombre, out b, out e);
            byte[] nuevo = (byte[])dir.Clone();
            ArchivoCpm viejo = Buscar(usuario, nombre);
            if (viejo != null && !sustituir) NoExiste(usuario, nombre);
            if (viejo != null)
            {
                Escribible(viejo);
                foreach (int o in EntradasDe(viejo)) nuevo[o] = Libre;
            }
            int registros = (datos.Length + 127) / 128, bloques = (datos.Length + 4095) / 4096;
            int necesarias = Math.Max(1, (bloques + 7) / 8);
            var entradas = new List<int>();
            for (int o = 0; o < nuevo.Length && entradas.Count < necesarias; o += 32)
                if (nuevo[o] == Libre) entradas.Add(o);
            List<int> libres = Libres(nuevo);
            if (libres.Count < bloques || entradas.Count < necesarias)
                throw new ErrorCpm(string.Format(T("There is no room for {0} in slice {1}."), nombre, Numero));

            byte[] bloque = new byte[4096];
            for (int i = 0; i < bloques; i++)
            {
                for (int j = 0; j < bloque.Length; j++)
                    bloque[j] = i * 4096 + j < datos.Length ? datos[i * 4096 + j] : (byte)0x1A;
                tarjeta.Escribir(Sector(libres[i]), bloque);
            }
            for (int k = 0; k < entradas.Count; k++)
            {
                int o = entradas[k];
                // Cada entrada lleva 256 registros: dos extents lógicos de 128.
                int r = Math.Min(256, registros - 256 * k), ext = 2 * k + (r > 128 ? 1 : 0);
                Array.Clear(nuevo, o, 32);
                nuevo[o] = (byte)usuario;
                Encoding.ASCII.GetBytes(b.PadRight(8) + e.PadRight(3), 0, 11, nuevo, o + 1);
                nuevo[o + 12] = (byte)(ext & 31);
                nuevo[o + 13] = (byte)(k == entradas.Count - 1 ? datos.Length % 128 : 0);
                nuevo[o + 14] = (byte)(ext >> 5);
                nuevo[o + 15] = (byte)(r > 128 ? r - 128 : r);
                for (int j = 0; j < 8 && 8 * k + j < bloques; j++)
                    BitConverter.GetBytes((ushort)libres[8 * k + j]).CopyTo(nuevo, o + 16 + 2 * j);
            }
            int s = entradas[0] / 32 | 3, f = s * 32 + 1 + 10 * (entradas[0] / 32 & 3);
            int dia = (fecha.Date - Dia0).Days;
            if (nuevo[s * 32] == Sellos)
            {
                Array.Clear(nuevo, f, 10);
                byte[] sello = { (byte)dia, (byte)(dia >> 8), ABcd(fecha.Hour), ABcd(fecha.Minute) };
                // Un día fuera del sello de 16 bits queda sin fecha.
                if (dia > 0 && dia < 65536) { sello.CopyTo(nuevo, f); sello.CopyTo(nuevo, f + 4); }
            }
            Guardar(nuevo);
        }

        /// <summary>
        /// The file's bytes; with quitarRelleno, the 1Ah bytes that end its last record are dropped.
        /// </summary>
        public byte[] Extraer(ArchivoCpm a, bool quitarRelleno)
        {
            byte[] datos = new byte[a.Bytes];
            foreach (int o in EntradasDe(a))
                for (int j = 0; j < 8; j++)
                {
                    int b = BitConverter.ToUInt16(dir, o + 16 + 2 * j), p = Extent(o) / 2 * 32768 + j * 4096;
                    if (b == 0 || b >= Bloques || p >= datos.Length) continue;
                    Array.Copy(tarjeta.Leer(Sector(b), 8), 0, datos, p, Math.Min(4096, datos.Length - p));
                }
            int n = datos.Length;
            while (quitarRelleno && n > 0 && n > (datos.Length - 1) / 128 * 128 && datos[n - 1] == 0x1A) n--;
            Array.Resize(ref datos, n);
            return datos;
        }

        /// <summary>Gives the file a new name, keeping its attributes.</summary>
        public void Renombrar(ArchivoCpm a, string nombre)
        {
            string b, e;
            Partir(nombre, out b, out e);
            Escribible(a);
            NoExiste(a.Usuario, nombre);
            byte[] nuevo = (byte[])dir.Clone();
            string t = b.PadRight(8) + e.PadRight(3);
            foreach (int o in EntradasDe(a))
                for (int i = 0; i < 11; i++) nuevo[o + 1 + i] = (byte)(nuevo[o + 1 + i] & 0x80 | t[i]);
            Guardar(nuevo);
        }

        /// <summary>Sets the read-only and system bits in every entry of the file.</summary>
        public void Atributos(ArchivoCpm a, bool soloLectura, bool sistema)
        {
            byte[] nuevo = (byte[])dir.Clone();
            foreach (int o in EntradasDe(a))
            {
                nuevo[o + 9] = (byte)(nuevo[o + 9] & 0x7F | (soloLectura ? 0x80 : 0));
                nuevo[o + 10] = (byte)(nuevo[o + 10] & 0x7F | (sistema ? 0x80 : 0));
            }
            Guardar(nuevo);
        }

        public void Borrar(ArchivoCpm a)
        {
            Escribible(a);
            byte[] nuevo = (byte[])dir.Clone();
            foreach (int o in EntradasDe(a)) nuevo[o] = Libre;
            Guardar(nuevo);
        }

        /// <summary>
        /// Splits a CP/M name at its dot; ErrorCpm when it is not a valid 8.3 name in upper case.
        /// </summary>
        public static void Partir(string nombre, out string b, out string e)
        {
            int punto = nombre.IndexOf('.');
            b = punto < 0 ? nombre : nombre.Substring(0, punto);
            e = punto < 0 ? "" : nombre.Substring(punto + 1);
            if (b == "") throw new ErrorCpm(T("The name is empty."));
            if (e.Contains(".")) throw new ErrorCpm(T("A name has one dot at most."));
            if (b.Length > 8) throw new ErrorCpm(T("The name has more than 8 characters."));
            if (e.Length > 3) throw new ErrorCpm(T("The extension has more than 3 characters."));
            foreach (char c in b + e)
                if (Validos.IndexOf(c) < 0) throw new ErrorCpm(string.Format(T("CP/M does not accept '{0}' in a name."), c));
        }

        /// <summary>A base name that Partir accepts, made from a Windows one.</summary>
        public static string Sugerir(string nombre) { return Limpiar(nombre, 8); }

        /// <summary>An extension that Partir accepts, made from a Windows one with its dot.</summary>
        public static string SugerirExtension(string extension) { return Limpiar(extension.TrimStart('.'), 3); }

        private static string Limpiar(string s, int maximo)
        {
            var sb = new StringBuilder();
            foreach (char c in s.ToUpperInvariant())
                if (sb.Length < maximo && Validos.IndexOf(c) >= 0) sb.Append(c);
            return sb.ToString();
        }
    }
}
