/*
 * Checks a JSON manifest (its address from the UpdateManifestUrl setting, else the built-in one)
 * for a newer version. If the user agrees, it downloads the package
 * over HTTPS from an allowed host, verifies its SHA-256, and unpacks the installer if it came as a
 * zip. It then takes a pre-update backup through BackupManager, starts the installer and exits.
 * Every step runs under CheckForUpdatesAsync, whose catch receives any failure further down,
 * including cancellation and unsupported packages. The showIfCurrent flag decides whether the
 * no-update and error outcomes are shown or stay silent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class UpdateService
{
    private static readonly Uri ManifestUri = new(Meldaza.FirebaseSettings.ReadSetting("UpdateManifestUrl", "POP_UPDATE_MANIFEST_URL", "https://updates.example/updates/latest.json"));
    /// <summary>
    /// The host must match one entry exactly, ignoring case; a subdomain not listed here is
    /// refused.
    /// </summary>
    private static readonly string[] TrustedHosts =
    {
        "updates.example",
        "www.updates.example",
        "mirror.example"
    };

    /// <summary>
    /// One client is shared by the manifest and package requests; the 20-second timeout covers the
    /// whole manifest request, and the package request until its headers arrive.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    public async Task CheckForUpdatesAsync(IWin32Window owner, bool showIfCurrent, CancellationToken cancellationToken = default)
    {
        try
        {
            UpdateManifest? manifest = await ObtenerManifestAsync(cancellationToken);
            if (manifest == null || !manifest.IsValid)
            {
                if (showIfCurrent)
                    MessageBox.Show(owner, "No se pudo leer la informacion de actualizacion.", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Version current = NormalizarVersion(ObtenerVersionActual());
            // Version.Parse cannot throw here because IsValid already ran TryParse on the same
            // string.
            Version remote = NormalizarVersion(Version.Parse(manifest.Version));
            // Equal versions count as current, so the installed release is never offered again.
            if (remote <= current)
            {
                if (showIfCurrent)
                    MessageBox.Show(owner, $"Ya tienes la version mas reciente ({current}).", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string notes = string.IsNullOrWhiteSpace(manifest.ReleaseNotes)
                ? ""
                : $"{Environment.NewLine}{Environment.NewLine}Notas:{Environment.NewLine}{manifest.ReleaseNotes}";

            DialogResult answer = MessageBox.Show(
                owner,
                $"Hay una nueva version de POP Punto de Venta.{Environment.NewLine}{Environment.NewLine}" +
                $"Version actual: {current}{Environment.NewLine}" +
                $"Nueva version: {remote}{notes}{Environment.NewLine}{Environment.NewLine}" +
                "Antes de instalar se creara un respaldo automatico de la base de datos y configuracion." +
                $"{Environment.NewLine}{Environment.NewLine}Deseas descargar e instalar ahora?",
                "Nueva actualizacion disponible",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (answer != DialogResult.Yes)
                return;

            await DescargarRespaldarEInstalarAsync(owner, manifest, cancellationToken);
        }
        catch (Exception ex)
        {
            if (showIfCurrent)
                MessageBox.Show(owner, "No se pudo buscar actualizaciones: " + ex.Message, "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static async Task<UpdateManifest?> ObtenerManifestAsync(CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(ManifestUri, cancellationToken);
        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // System.Text.Json matches property names case-sensitively by default, so keys must be
        // spelled exactly as in UpdateManifest. Missing keys keep their empty defaults and fail
        // IsValid, and a literal null in the JSON yields null.
        return await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, cancellationToken: cancellationToken);
    }

    private static async Task DescargarRespaldarEInstalarAsync(IWin32Window owner, UpdateManifest manifest, CancellationToken cancellationToken)
    {
        Uri downloadUri = new(manifest.DownloadUrl);
        if (!EsUrlConfiable(downloadUri))
        {
            MessageBox.Show(owner, "La URL del instalador no es confiable. Actualizacion cancelada.", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string updatesDir = Path.Combine(BackupManager.DataRoot, "Updates");
        Directory.CreateDirectory(updatesDir);

        // The extension comes from the URL path and decides how PrepararInstalador treats the
        // file; a path without one is treated as an .exe installer.
        string extension = Path.GetExtension(downloadUri.LocalPath);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".exe";

        string packagePath = Path.Combine(updatesDir, $"POP-Punto-de-Venta-Setup-{manifest.Version}{extension}");
        // GetAsync returns once the headers arrive, so the body streams to the file outside the
        // client timeout, and File.Create overwrites an earlier download for the same version.
        using (var response = await Http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            using Stream remote = await response.Content.ReadAsStreamAsync(cancellationToken);
            using FileStream local = File.Create(packagePath);
            await remote.CopyToAsync(local, cancellationToken);
        }

        // The hash covers the downloaded file as a whole, so for a zip the installer inside is
        // verified only through its package.
        if (!ValidarSha256(packagePath, manifest.Sha256))
        {
            File.Delete(packagePath);
            MessageBox.Show(owner, "La verificacion de seguridad del instalador fallo. No se instalara esta actualizacion.", "Actualizaciones", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string installerPath = PrepararInstalador(packagePath, updatesDir, manifest.Version);
        // The backup comes after verification and unpacking, so a rejected or unsupported package
        // leaves no backup folder behind.
        string backup = BackupManager.CrearBackupPreActualizacionSilencioso();

        MessageBox.Show(
            owner,
            $"Respaldo creado antes de actualizar:{Environment.NewLine}{backup}{Environment.NewLine}{Environment.NewLine}" +
            "Ahora se abrira el instalador. Cierra POP cuando el instalador lo solicite.",
            "Respaldo listo",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true,
            WorkingDirectory = updatesDir
        });

        // The program exits right after launching the installer, without waiting for it.
        Application.Exit();
    }

    private static string PrepararInstalador(string packagePath, string updatesDir, string version)
    {
        string extension = Path.GetExtension(packagePath);
        if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase))
            return packagePath;

        if (!string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Formato de actualizacion no soportado.");

        string extractDir = Path.Combine(updatesDir, version);
        Directory.CreateDirectory(extractDir);

        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        // Takes the first .exe entry at any depth and drops its folder path, so tools/setup.exe
        // lands directly in Updates/<version>.
        ZipArchiveEntry? installer = archive.Entries.FirstOrDefault(x => x.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        if (installer == null)
            throw new InvalidOperationException("El paquete de actualizacion no contiene instalador.");

        string installerPath = Path.Combine(extractDir, Path.GetFileName(installer.FullName));
        installer.ExtractToFile(installerPath, overwrite: true);
        return installerPath;
    }

    private static bool EsUrlConfiable(Uri uri)
    {
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        foreach (string host in TrustedHosts)
        {
            if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool ValidarSha256(string filePath, string expectedSha256)
    {
        // An empty hash in the manifest always fails verification, which makes the caller delete
        // the download.
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return false;

        // Spaces are stripped so a grouped hex string still matches; Convert.ToHexString returns
        // uppercase, hence the case-insensitive compare.
        string expected = expectedSha256.Replace(" ", "").Trim();
        using FileStream stream = File.OpenRead(filePath);
        byte[] hash = SHA256.HashData(stream);
        string actual = Convert.ToHexString(hash);
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static Version ObtenerVersionActual()
    {
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
    }

    private static Version NormalizarVersion(Version version)
    {
        int build = version.Build < 0 ? 0 : version.Build;
        int revision = version.Revision < 0 ? 0 : version.Revision;
        return new Version(version.Major, version.Minor, build, revision);
    }

    private sealed class UpdateManifest
    {
        public string Version { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";

        /// <summary>
        /// Only Version and DownloadUrl are checked here; an empty Sha256 passes and is rejected
        /// later by ValidarSha256.
        /// </summary>
        public bool IsValid =>
            System.Version.TryParse(Version, out _) &&
            Uri.TryCreate(DownloadUrl, UriKind.Absolute, out _);
    }
}
