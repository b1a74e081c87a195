/*
 * Exercises Updater's private static members through reflection: version comparison, the
 * per-version snooze kept in the current user's registry, regex extraction of manifest fields,
 * signature refusal, and a full manual check against a local HTTP server. Tests that touch the
 * registry save the previous value first and write it back at the end. The manual check reads the
 * modal message box from a timer that ticks inside that box's own loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Capturaya;
using Microsoft.Win32;
using Xunit;

namespace Capturaya.Tests
{
    public class UpdaterTests
    {
        const string RegKey = @"Software\GARDADEX\Capturaya";

        static object Run(string method, params object[] args)
        {
            // Looks the method up by name among non-public statics only, so args must match its
            // parameters in number and type.
            return typeof(Updater).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        }

        static bool Newer(string a, string b) { return (bool)Run("Newer", a, b); }

        [Fact]
        public void VersionsCompareByNumberAndMissingPartsCountAsZero()
        {
            Assert.True(Newer("2.5.5", "2.5.4"));
            Assert.True(Newer("2.10", "2.9"));
            Assert.False(Newer("2.5.4", "2.5.4"));
            Assert.False(Newer("2.5", "2.5.0"));
            Assert.False(Newer("2.4.9", "2.5"));
            // A part that isn't a number does not count as greater here.
            Assert.False(Newer("2.5.x", "2.5.0"));
        }

        // Guarda (o borra, con null) un valor de la clave de Capturaya y devuelve el que había.
        static object Store(string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                object kept = k.GetValue(name);
                // DeleteValue with false does not throw when the value is absent, so clearing a
                // missing entry does no harm.
                if (value != null) k.SetValue(name, value); else k.DeleteValue(name, false);
                return kept;
            }
        }

        [Fact]
        public void SnoozeHoldsOnlyThatVersionForADay()
        {
            object kept = Store("ActualizacionAplazada", null);
            Run("Snooze", "9.9.9");
            Assert.True((bool)Run("Snoozed", "9.9.9"));
            Assert.False((bool)Run("Snoozed", "9.9.8"));
            // The stored form is the version, a bar, then UTC ticks; ticks a minute in the past
            // count as expired.
            Store("ActualizacionAplazada", "9.9.9|" + DateTime.UtcNow.AddMinutes(-1).Ticks);
            Assert.False((bool)Run("Snoozed", "9.9.9"));
            // A value without the ticks part is not treated as a snooze.
            Store("ActualizacionAplazada", "9.9.9");
            Assert.False((bool)Run("Snoozed", "9.9.9"));
            Store("ActualizacionAplazada", kept);
        }

        [Fact]
        public void ManifestFieldsAreReadInsideTheirObject()
        {
            string body = "{\"version\": \"2.6.0\", \"windows\": {\"sha256\": \"AB12\", \"url\": \"https://updates.example/s.exe\"}," +
                          " \"novedades\": {\"es\": \"Dice \\\"hola\\\"\\nadiós\"}}";
            Assert.Equal("2.6.0", Run("Field", body, "\"version\"\\s*:\\s*\"([^\"]+)\""));
            Assert.Equal("https://updates.example/s.exe", Run("Field", body, "\"windows\"\\s*:\\s*\\{[^}]*\"url\"\\s*:\\s*\"([^\"]+)\""));
            // The escape-aware capture comes back unescaped, so \" becomes a quote and \n a
            // newline.
            Assert.Equal("Dice \"hola\"\nadiós", Run("Field", body, "\"novedades\"\\s*:\\s*\\{[^}]*\"es\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""));
            // A key missing from the object yields an empty string, not null.
            Assert.Equal("", Run("Field", body, "\"novedades\"\\s*:\\s*\\{[^}]*\"en\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""));
        }

        [Fact]
        public void ABadSignatureIsRefused()
        {
            byte[] json = Encoding.UTF8.GetBytes("{\"version\": \"9.9.9\"}");
            Assert.False((bool)Run("Verified", json, Convert.ToBase64String(new byte[64])));
            // Text that isn't base64 is refused with false instead of an exception.
            Assert.False((bool)Run("Verified", json, "esto no es base64"));
        }

        // Comprueba a mano contra la web de url y devuelve el título y el texto del aviso que sale.
        static string[] ManualCheck(string url)
        {
            using (var ui = new Form())
            using (var watch = new System.Windows.Forms.Timer { Interval = 50 })
            {
                object kept = Store("UrlActualizacion", url);
                // Reading Handle makes the form's window handle exist before the form is passed to
                // Check.
                IntPtr handle = ui.Handle;
                string[] seen = null;
                // El aviso es modal: este temporizador corre dentro de su bucle, lo lee y lo cierra.
                watch.Tick += (s, e) =>
                {
                    // Finds the box by its form type name, then takes its caption and its private
                    // text field.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null) return;
                    seen = new[] { box.Text, (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box) };
                    box.Close();
                };
                watch.Start();
                Updater.Check(true, ui);
                // Up to 30 seconds of pumping lets the check finish; seen stays null if no box
                // ever appeared.
                Ui.Pump(() => seen != null, 30000);
                Store("UrlActualizacion", kept);
                return seen;
            }
        }

        static int FreePort()
        {
            // Port 0 asks the system for a free loopback port, and the listener is stopped at once
            // so HttpListener can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ManualCheckSaysWhenTheAnswerIsUnsignedOrTheWebIsDown()
        {
            int port = FreePort();
            using (var web = new HttpListener())
            {
                web.Prefixes.Add("http://127.0.0.1:" + port + "/");
                web.Start();
                var serve = new Thread(() =>
                {
                    // Exactly two requests are answered: the manifest, then the path ending in
                    // .sig, which gets 64 zero bytes in base64 that the assertion expects to fail
                    // verification.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext c = web.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes(c.Request.Url.AbsolutePath.EndsWith(".sig")
                            ? Convert.ToBase64String(new byte[64])
                            : "{\"version\": \"99.0\", \"windows\": {\"url\": \"https://updates.example/s.exe\", \"sha256\": \"00\"}}");
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true };
                serve.Start();
                string[] seen = ManualCheck("http://127.0.0.1:" + port + "/actualizacion.json");
                Assert.Equal(new[] { "Capturaya", "La réponse du site n'était pas signée par GARDADEX : rien n'a été installé." }, seen);
            }

            // The listener has been disposed by this point, so the same URL cannot be reached and
            // the check reports the site as down.
            string[] down = ManualCheck("http://127.0.0.1:" + port + "/actualizacion.json");
            Assert.Equal(new[] { "Impossible de vérifier", "Impossible de joindre le site de Capturaya. Réessaie plus tard." }, down);
        }
    }
}
