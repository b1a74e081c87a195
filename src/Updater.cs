/*
 * Checks a remote manifest for a newer version and installs it once the user agrees. Check fetches
 * the manifest and its base64 signature on a worker task, stops unless Verified accepts the ECDSA
 * signature, pulls version, installer URL, SHA-256 and release notes out with regexes, and
 * compares versions with Newer. Ask then runs on the UI thread. It asks the user or records a
 * 24-hour snooze in the registry, downloads the installer, checks its host and hash, writes it to
 * a fresh temp folder, launches it silently and exits. StartAutoChecks adds a 6-hour timer and a
 * resume hook that both call Check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Capturaya {
// Comprueba en la web si hay versión nueva, la valida con la clave pública incluida en el
// programa y, previa conformidad del usuario, se instala sola.
// ANTES de aceptar nada se comprueba la firma ECDSA P-256 del manifiesto.
// Sin esa firma válida el programa NO actualiza.
static class Updater {
  /// <summary>
  /// Set at the start of Check and cleared in its task's finally block; while it is true, further
  /// calls to Check return at once.
  /// </summary>
  static bool busy;
  /// <summary>
  /// Created by StartAutoChecks; a WinForms timer, so its Tick runs Check on the UI thread.
  /// </summary>
  static System.Windows.Forms.Timer every6h;
  /// <summary>
  /// HKCU path holding the optional manifest URL override and the snooze record.
  /// </summary>
  private const string RegKey = @"Software\GARDADEX\Capturaya";

  // Clave pública ECDSA P-256 que acompaña nuestras actualizaciones.
  static readonly byte[] PubX = Hex("5cbd6cf1695dfc665d7ccfa54120bfef26225fab82d531e9231d2002fbe38aee");
  /// <summary>
  /// Raw 32-byte X and Y coordinates of the public key, packed by Verified after an 8-byte header.
  /// </summary>
  static readonly byte[] PubY = Hex("81030337a471ec54fcfb31500dd19bc9f6ff2b6e6d43ae48255bc5892038dc10");

  public static string Current {
    get {
      Version v = typeof(Updater).Assembly.GetName().Version;
      return v.Build > 0 ? String.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build) : String.Format("{0}.{1}", v.Major, v.Minor);
    }
  }

  /// <summary>
  /// Uses the UrlActualizacion registry value when it is a string, otherwise the built-in default;
  /// Check derives the .sig URL from it by swapping the extension.
  /// </summary>
  static string ManifestUrl {
    get {
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
        return (k != null ? k.GetValue("UrlActualizacion") as string : null) ?? "https://updates.example/actualizacion.json";
    }
  }

  /// <summary>
  /// Each pair of hex digits becomes one byte, so "0aff" gives {0x0A, 0xFF}; an odd trailing digit
  /// is dropped.
  /// </summary>
  static byte[] Hex(string h) {
    return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
  }

  // "2.5.5" vs la instalada "2.5.4": ¿hay algo que instalar?
  static bool Newer(string a, string b) {
    // Non-numeric parts count as 0 and missing parts are padded with 0, so "2.5" equals "2.5.0"
    // and the result is false. An empty ver also parses as 0 and is never newer.
    int[] A = a.Split('.').Select(p => { int n; return Int32.TryParse(p, out n) ? n : 0; }).ToArray();
    int[] B = b.Split('.').Select(p => { int n; return Int32.TryParse(p, out n) ? n : 0; }).ToArray();
    for (int i = 0; i < Math.Max(A.Length, B.Length); i++) {
      int x = i < A.Length ? A[i] : 0, y = i < B.Length ? B[i] : 0;
      if (x != y) return x > y;
    }
    return false;
  }

  // Verificación REAL: el .sig viene en base64 (texto). Se importa la clave pública ECC P-256 y se
  // comprueba con SHA-256. Sin esto no se acepta ninguna descarga.
  static bool Verified(byte[] json, string sigB64) {
    try {
      // Header is a 4-byte magic and a 4-byte key length (32 for P-256), followed by X and Y, for
      // 72 bytes in total.
      byte[] blob = new byte[8 + 32 + 32];
      BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);  // "ECS1"
      BitConverter.GetBytes(32).CopyTo(blob, 4);
      PubX.CopyTo(blob, 8); PubY.CopyTo(blob, 40);
      using (CngKey ck = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
      using (ECDsaCng ecc = new ECDsaCng(ck) { HashAlgorithm = CngAlgorithm.Sha256 }) {
        // Hashes json with SHA-256 and checks the decoded signature; bad base64, a key import
        // error or a mismatch all end as false.
        return ecc.VerifyData(json, Convert.FromBase64String(sigB64.Trim()));
      }
    } catch { return false; }
  }

  /// <summary>
  /// Throws WebException on a non-200 status, a declared length above max, a body growing past max,
  /// or a transfer over 600 seconds. An unknown length (-1) passes the first test and is caught by
  /// the running check.
  /// </summary>
  static byte[] Fetch(string url, int max) {
    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
    r.Timeout = 20000; r.ReadWriteTimeout = 20000; r.AllowAutoRedirect = true;
    r.Headers[HttpRequestHeader.CacheControl] = "no-cache";
    DateTime t0 = DateTime.UtcNow;
    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) {
      if (resp.StatusCode != HttpStatusCode.OK || resp.ContentLength > max) throw new WebException("respuesta no valida");
      using (Stream s = resp.GetResponseStream())
      using (MemoryStream m = new MemoryStream()) {
        byte[] b = new byte[65536]; int n;
        while ((n = s.Read(b, 0, b.Length)) > 0) {
          m.Write(b, 0, n);
          if (m.Length > max || (DateTime.UtcNow - t0).TotalSeconds > 600) throw new WebException("descarga demasiado grande o lenta");
        }
        return m.ToArray();
      }
    }
  }

  /// <summary>
  /// Returns the unescaped first capture group, or "" when nothing matches; the manifest is matched
  /// by regex, not parsed, so only the first match counts.
  /// </summary>
  static string Field(string json, string pattern) {
    Match m = Regex.Match(json, pattern, RegexOptions.Singleline);
    return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
  }

  // Comprueba cada 6 horas y al volver de suspender, e instala ella sola si el usuario acepta.
  public static void StartAutoChecks(Control ui) {
    every6h = new System.Windows.Forms.Timer() { Interval = 6 * 3600 * 1000 };
    every6h.Tick += (s, e) => Check(false, ui);
    every6h.Start();
    // On resume from sleep, waits 30 seconds, then marshals an automatic check onto the UI thread.
    SystemEvents.PowerModeChanged += (s, e) => {
      if (e.Mode == PowerModes.Resume)
        Task.Delay(30000).ContinueWith(_ => ui.BeginInvoke(new Action(() => Check(false, ui))));
    };
  }

  /// <summary>
  /// Reads "version|UTC ticks" and returns true only while it names exactly ver and the deadline
  /// lies ahead, so a newer version ends the snooze at once.
  /// </summary>
  static bool Snoozed(string ver) {
    try {
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) {
        string v = k != null ? k.GetValue("ActualizacionAplazada") as string : null;
        if (v == null) return false;
        string[] p = v.Split('|');
        long until;
        return p.Length == 2 && p[0] == ver && Int64.TryParse(p[1], out until) && new DateTime(until, DateTimeKind.Utc) > DateTime.UtcNow;
      }
    } catch { return false; }
  }

  /// <summary>
  /// Registry errors are swallowed, so a failed write means the next automatic check prompts again.
  /// </summary>
  static void Snooze(string ver) {
    try {
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
        k.SetValue("ActualizacionAplazada", ver + "|" + DateTime.UtcNow.AddHours(24).Ticks);
    } catch { }
  }

  public static void Check(bool manual, Control ui) {
    if (busy) return;
    busy = true;
    // Network work runs on a pool thread, and message boxes and Ask are sent back with
    // BeginInvoke; automatic checks stay silent on every failure.
    Task.Run(() => {
      try {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        byte[] json = Fetch(ManifestUrl, 64 * 1024);
        string sigB64 = Encoding.ASCII.GetString(Fetch(Path.ChangeExtension(ManifestUrl, ".sig"), 1024));
        // The signature covers the exact manifest bytes, so no field is read before it passes.
        if (!Verified(json, sigB64)) {
          if (manual) ui.BeginInvoke(new Action(() => MessageBox.Show(L10n.T("La respuesta de la web no venía firmada por GARDADEX, así que no se ha instalado nada."), "Capturaya")));
          return;
        }
        string body = Encoding.UTF8.GetString(json);
        string ver = Field(body, "\"version\"\\s*:\\s*\"([^\"]+)\"");
        string url = Field(body, "\"windows\"\\s*:\\s*\\{[^}]*\"url\"\\s*:\\s*\"([^\"]+)\"");
        string sha = Field(body, "\"windows\"\\s*:\\s*\\{[^}]*\"sha256\"\\s*:\\s*\"([^\"]+)\"");
        // [^}]* keeps the search inside the novedades object, and escaped quotes are allowed in
        // the value; English is the fallback when the current language is missing.
        string notas = Field(body, "\"novedades\"\\s*:\\s*\\{[^}]*\"" + L10n.Lang + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (notas == "") notas = Field(body, "\"novedades\"\\s*:\\s*\\{[^}]*\"en\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!Newer(ver, Current)) {
          if (manual) ui.BeginInvoke(new Action(() => MessageBox.Show(L10n.T("Capturaya {0} es la más reciente.", Current), L10n.T("Tienes la última versión"))));
          return;
        }
        // Manual checks ignore the snooze, while automatic ones skip a version postponed within 24
        // hours.
        if (!manual && Snoozed(ver)) return;   // ya respondió "más tarde" hoy
        ui.BeginInvoke(new Action(() => Ask(ver, url, sha, notas, manual, ui)));
      } catch {
        if (manual) ui.BeginInvoke(new Action(() => MessageBox.Show(L10n.T("No hay conexión con la web de Capturaya. Prueba más tarde."), L10n.T("No se pudo comprobar"))));
      } finally { busy = false; }
    });
  }

  static void Ask(string ver, string url, string sha, string notas, bool manual, Control ui) {
    if (!manual) {
      // While a visible OverlayForm exists, the automatic prompt is dropped and a new Check is
      // scheduled 600000 ms (10 minutes) later.
      if (Application.OpenForms.OfType<OverlayForm>().Any(f => f.Visible)) {   // hay una captura en curso
        Task.Delay(600000).ContinueWith(_ => ui.BeginInvoke(new Action(() => Check(false, ui)))); return;
      }
    }
    string txt = (notas == "" ? "" : notas + "\n\n") + L10n.T("Tienes la {0}. Se instala sola en unos segundos y se vuelve a abrir.\n\n¿Actualizar ahora?", Current);
    // Prueba end-to-end: si va la variable, instala sin preguntar
    bool prueba = Environment.GetEnvironmentVariable("CAPTURAYA_PRUEBA_ACTUALIZAR") == "1";
    // Any answer other than Yes snoozes this version for 24 hours, even on a manual check.
    if (!prueba && MessageBox.Show(txt, L10n.T("Hay una versión nueva de Capturaya ({0})", ver), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) {
      Snooze(ver);
      return;
    }
    Task.Run(() => {
      try {
        Uri u;
        // The installer URL must be absolute https on the single expected host before anything is
        // downloaded.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "updates.example") {
          Fail(L10n.T("La descarga no coincide con la versión firmada.")); return;
        }
        byte[] setup = Fetch(url, 100 * 1024 * 1024);
        using (SHA256 h = SHA256.Create()) {
          // The digest is lowercase hex compared case-insensitively with the signed sha; an empty
          // sha never matches.
          string got = string.Concat(h.ComputeHash(setup).Select(b => b.ToString("x2")));
          if (!String.Equals(got, sha, StringComparison.OrdinalIgnoreCase)) { Fail(L10n.T("La descarga no coincide con la versión firmada.")); return; }
        }
        string tmp = Path.Combine(Path.GetTempPath(), "capturaya-act-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        // Only digits and dots from ver reach the file name, so "2.6.0-beta" gives
        // Capturaya-Setup-2.6.0.exe.
        string exe = Path.Combine(tmp, "Capturaya-Setup-" + Regex.Replace(ver, @"[^0-9.]", "") + ".exe");
        File.WriteAllBytes(exe, setup);
        // Application.Exit is called from this worker task right after launch; any exception
        // before it goes to Fail.
        Process.Start(new ProcessStartInfo(exe, "/S /ACTUALIZAR") { UseShellExecute = true });
        Application.Exit();
      } catch (Exception e) { Fail(e.Message); }
    });
  }

  /// <summary>
  /// Called from the worker task without BeginInvoke; OK opens the web page through Prefs.OpenWeb.
  /// </summary>
  static void Fail(string why) {
    if (MessageBox.Show(L10n.T("{0}\n\nPuedes descargarla a mano desde la web.", why), L10n.T("No se pudo actualizar"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK) Prefs.OpenWeb();
  }
}
}
