/*
 * Runs Discos against folder files served as disks through CPMSD_DISCOS: three one-slice AR/M
 * images on the sata, sd and vhd buses, and an all-zero usb file. The test expects cards to be
 * listed by bus, virtual disks to be listed apart, and only disks with an AR/M header to open.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CpmSd
{
    /// <summary>Discos on the stand-in disks of stubs/, image files in CPMSD_DISCOS.</summary>
    public class DiscosTests : IDisposable
    {
        private readonly string carpeta = Tarjetas.Temporal();

        public DiscosTests()
        {
            Directory.CreateDirectory(carpeta);
            foreach (string disco in new[] { "PhysicalDrive0.sata", "PhysicalDrive1.sd", "PhysicalDrive2.vhd" })
                File.WriteAllBytes(Path.Combine(carpeta, disco), Tarjetas.Imagen(1));
            File.WriteAllBytes(Path.Combine(carpeta, "PhysicalDrive3.usb"), new byte[Tarjeta.SectoresSlice * 512]);
            // The variable is process-wide, and Tarjetas.cs turns off parallel test runs, so no
            // other test sees this folder; Dispose clears it again.
            Environment.SetEnvironmentVariable("CPMSD_DISCOS", carpeta);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CPMSD_DISCOS", null);
            Directory.Delete(carpeta, true);
        }

        [Fact]
        public void ListaTarjetasOVirtualesYAbreSoloLasDeArm()
        {
            var tarjetas = Discos.Listar(false);
            Assert.Equal(new[] { 1, 3 }, tarjetas.Select(d => d.Numero));
            Assert.Equal("Disk 1: PhysicalDrive1.sd (8 MB)", tarjetas[0].ToString());
            Assert.Equal(new[] { 2 }, Discos.Listar(true).Select(d => d.Numero));

            using (Tarjeta t = Discos.Abrir(tarjetas[0], false))
            {
                Assert.Equal(tarjetas[0].ToString(), t.Origen);
                Assert.Equal(1, t.Slices);
            }
            Assert.Throws<ErrorCpm>(() => Discos.Abrir(tarjetas[1], false));
            // Refusing drive 3 leaves its file all zeros, because the header is checked before
            // anything is written.
            Assert.DoesNotContain(File.ReadAllBytes(Path.Combine(carpeta, "PhysicalDrive3.usb")), b => b != 0);
            File.Delete(Path.Combine(carpeta, "PhysicalDrive1.sd"));
            Assert.Throws<ErrorCpm>(() => Discos.Abrir(tarjetas[0], false));
        }
    }
}
