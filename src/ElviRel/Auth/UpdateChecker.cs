/*
 * Checks for a newer release by downloading JSON from a decrypted address and comparing its
 * version with the hard-coded CurrentVersion. When the remote version is higher, it asks the user
 * on the WPF dispatcher whether to download. If the user agrees, it opens the link through the
 * shell, but only for an absolute http or https URI whose host is one of three decrypted hosts or
 * a subdomain of one. Network, parsing and dialog errors are logged as warnings and swallowed, so
 * callers need not handle failures.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using ElviRel;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace ElviRel.Auth
{
    public class UpdateChecker
    {
        /// <summary>
        /// One client is shared by every check. The 5-second timeout ends a slow request in the
        /// catch below with a logged warning.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// The remote version is compared against this literal, so it has to be raised for each
        /// release, or the dialog keeps offering the installed version.
        /// </summary>
        public static readonly Version CurrentVersion = new Version("1.0.1.3");

        public static async Task CheckForUpdatesAsync()
        {
            try
            {
                string jsonString = await _http.GetStringAsync(StringCipher.DecryptString(Module.DataBlock32.Bytes32, Module.dh.dux, Module.dg.duv));
                // Case-insensitive matching lets JSON keys in any casing fill the properties of
                // UpdateInfo.
                var remote = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(jsonString, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A null result or an unparsable Versao ends the check with no message.
                if (remote != null && Version.TryParse(remote.Versao, out Version remoteVer))
                {
                    if (remoteVer > CurrentVersion)
                    {
                        // Invoke runs the dialog on the UI thread and waits until it closes.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var message = StringCipher.DecryptString(Module.buw.jdi, Module.dh.dux, Module.dg.duv) +
                                          StringCipher.DecryptString(Module.bux.jdk, Module.dh.dux, Module.dg.duv) + CurrentVersion + StringCipher.DecryptString(Module.buy.jdm, Module.dh.dux, Module.dg.duv) +
                                          StringCipher.DecryptString(Module.buz.jdo, Module.dh.dux, Module.dg.duv) + remote.Versao + StringCipher.DecryptString(Module.bva.jdq, Module.dh.dux, Module.dg.duv) +
                                          StringCipher.DecryptString(Module.bvb.jds, Module.dh.dux, Module.dg.duv) + remote.NotasVersao + StringCipher.DecryptString(Module.bvc.jdu, Module.dh.dux, Module.dg.duv) +
                                          StringCipher.DecryptString(Module.bvd.jdw, Module.dh.dux, Module.dg.duv);

                            var dialogResult = MessageBox.Show(message, StringCipher.DecryptString(Module.bve.jdy, Module.dh.dux, Module.dg.duv), MessageBoxButton.YesNo, MessageBoxImage.Information);

                            if (dialogResult == MessageBoxResult.Yes)
                            {
                                // Rejects relative links and every scheme except http and https
                                // before anything is launched.
                                if (!Uri.TryCreate(remote.LinkDownload, UriKind.Absolute, out Uri downloadUri) ||
                                    (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
                                {
                                    Utils.Logger.Error(StringCipher.DecryptString(Module.bvf.jea, Module.dh.dux, Module.dg.duv) + remote.LinkDownload);
                                    MessageBox.Show(StringCipher.DecryptString(Module.bvg.jec, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bvh.jee, Module.dh.dux, Module.dg.duv), MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // With an allowed host example.com, downloads.example.com passes,
                                // but badexample.com fails because the suffix test includes the
                                // leading dot.
                                var allowedHosts = new[] { StringCipher.DecryptString(Module.bvi.jeg, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bvj.jei, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bvk.jek, Module.dh.dux, Module.dg.duv) };
                                // Each listed host or one of its subdomains.
                                if (!allowedHosts.Any(host => downloadUri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) || downloadUri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
                                {
                                    Utils.Logger.Error(StringCipher.DecryptString(Module.bvl.jem, Module.dh.dux, Module.dg.duv) + downloadUri.Host);
                                    MessageBox.Show(StringCipher.DecryptString(Module.bvm.jeo, Module.dh.dux, Module.dg.duv), StringCipher.DecryptString(Module.bvn.jeq, Module.dh.dux, Module.dg.duv), MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // Opens the link through the shell, which hands it to the
                                // registered handler, and disposes the process handle at once.
                                var psi = new ProcessStartInfo
                                {
                                    FileName = remote.LinkDownload,
                                    UseShellExecute = true
                                };
                                Process.Start(psi)?.Dispose();
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn(StringCipher.DecryptString(Module.DataBlock33.Bytes33, Module.dh.dux, Module.dg.duv) + ex.Message);
            }
        }
    }
}
