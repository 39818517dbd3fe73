/*
 * Updates an application folder from the synchronization server and then starts its UI library.
 * UpdateAndStart asks the server for file paths with base64 MD5 hashes, sent either as JSON-like
 * text or as XML, and compares each against the file under currentPath. It downloads every missing
 * or mismatching file through GisServiceAnonymousHttpClient and shows progress on
 * UpdateProgressForm. Afterwards it loads the UI assembly, finds a type named UIStarter with a
 * StartUI method, and returns that method's int result. Every failure path sets the exit code to
 * -1.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using Dorlevex.ClientShared;
using System.Net.Http;
using System.Threading;

namespace Dorlevex.GisGkh.UIStarter
{
    public static class UIStarter
    {
        private static ILog _logger;

        public static int UpdateAndStart(string clientName, string currentPath, string uiLibraryName, string[] startArguments)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            _logger = Log4NetCreator.Create(clientName, "client.log");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

            try
            {
                // The form is shown modelessly, and DoEvents lets it paint, because the update
                // runs on this thread without a message loop.
                var form = new UpdateProgressForm { label1 = { Text = "Проверка обновлений" } };
                form.Show();
                Application.DoEvents();
                try
                {
                    // The flag is matched case-insensitively. Null arguments yield null, and the
                    // == true comparison turns that into false.
                    var sit = startArguments?.Contains("-sit", StringComparer.InvariantCultureIgnoreCase) == true;
                    var client = new GisServiceAnonymousHttpClient(exception => _logger.Error(null, exception), sit);
                    var updateCompleted = false;
                    // A pass ends the loop when nothing differs or when all downloads succeed. The
                    // loop only repeats after a failed list request or a failed download that the
                    // user chose to retry.
                    while (!updateCompleted)
                    {
                        HttpResponseMessage fileListResponse;
                        try
                        {
                            fileListResponse = client.Send(new HttpRequestMessage(HttpMethod.Get, "api/update/list?clientName=" + clientName), CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Ошибка обновления", ex);
                            if (
                                MessageBox.Show(
                                    "Ошибка обновления модуля синхронизации с ГИС ЖКХ.\r\nНе удалось получить информацию об обновлении с сервера синхронизации. Проверьте наличие интернет-соединения. Повторить попытку обновления?",
                                    "Ошибка обновления", MessageBoxButtons.YesNo, MessageBoxIcon.Error) ==
                                DialogResult.No)
                            {
                                Environment.ExitCode = -1;
                                return Environment.ExitCode;
                            }
                            continue;
                        }
                        var fileListStringContent = fileListResponse.Content.ReadAsStringAsync().Result;

                        // An empty sequence of the same anonymous type that both parsers produce,
                        // so that either branch can assign to files.
                        var files = new[]
                            {new {Path = "", Hash = ""}}.Take(0);
                        // Only objects written exactly as {"Path":"...","Hash":"..."}, in that key
                        // order, without spaces and without quotes inside the values, are matched.
                        // Anything else is skipped without error.
                        if (fileListStringContent.StartsWith("["))
                        {
                            files = System.Text.RegularExpressions.Regex.Matches(fileListStringContent, "{\"Path\":\"([^\"]+)\",\"Hash\":\"([^\"]+)\"}")
                                .Cast<System.Text.RegularExpressions.Match>()
                                .Where(file => file.Success)
                                .Select(match => new {Path = match.Groups[1].Value, Hash = match.Groups[2].Value})
                                .ToArray();
                        } else
                        {
                            try
                            {
                                var fileListDoc = new System.Xml.XmlDocument();
                                fileListDoc.LoadXml(fileListStringContent);

                                // Takes the first Path and Hash element inside each
                                // UpdateFileInfo. If one is missing, First throws before
                                // assignment, the error is logged, and files stays empty. The pass
                                // then finds no changes and the UI starts without updating.
                                files = fileListDoc.GetElementsByTagName("UpdateFileInfo").Cast<System.Xml.XmlElement>()
                                    .Select(node => new
                                    {
                                        Path = node.GetElementsByTagName("Path").Cast<System.Xml.XmlNode>().First()
                                            .InnerText,
                                        Hash = node.GetElementsByTagName("Hash").Cast<System.Xml.XmlNode>().First()
                                            .InnerText
                                    })
                                    .ToArray();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Ошибка парсинга ответа от сервера", ex);
                            }
                        }

                        var md5 = System.Security.Cryptography.MD5.Create();
                        var changedFiles = new System.Collections.Generic.List<string>();
                        foreach (var file in files)
                        {
                            var path = file.Path;
                            // A hash that is not valid base64 throws here and ends in the outer
                            // catch, which logs it and rethrows.
                            var hash = Convert.FromBase64String(file.Hash);
                            var fullPath = System.IO.Path.Combine(currentPath, path);
                            // The entry assembly file and log4net.dll are loaded by this process
                            // and are never replaced. The comparison is exact and case-sensitive
                            // against the server path.
                            if (!new []{ System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location) , "log4net.dll" }.Contains(path))
                            {
                                if (System.IO.File.Exists(fullPath))
                                {
                                    using (var fs = new System.IO.FileStream(fullPath, System.IO.FileMode.Open,
                                        System.IO.FileAccess.Read))
                                    {
                                        var fileHash = md5.ComputeHash(fs);
                                        if (hash.SequenceEqual(fileHash))
                                        {
                                            continue;
                                        }
                                    }
                                }
                                // Strips currentPath and one separator. For example, "C:\App" and
                                // "bin\a.dll" give "C:\App\bin\a.dll", which is cut back to
                                // "bin\a.dll". This relies on currentPath having no trailing
                                // separator.
                                changedFiles.Add(fullPath.Substring(currentPath.Length + 1));
                            }
                        }

                        // Runs on every pass. Files that cannot be deleted are only logged.
                        var oldFiles = System.IO.Directory.GetFiles(currentPath, "*.v14.1.*", System.IO.SearchOption.AllDirectories);
                        foreach (var oldFile in oldFiles)
                        {
                            try
                            {
                                System.IO.File.Delete(oldFile);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Ошибка удаления файла предыдущей версии", ex);
                            }
                        }

                        if (changedFiles.Count == 0)
                        {
                            break;
                        }

                        _logger.Info(string.Format("Найдено {0} обновлений.", changedFiles.Count));
                        var index = 0;
                        // Set before the downloads. A failed download that the user retries resets
                        // it, so the whole list is fetched and hashed again, and files already
                        // written then match and are skipped.
                        updateCompleted = true;
                        foreach (var file in changedFiles)
                        {
                            try
                            {
                                form.label1.Text = "Загрузка " + file;
                                // The request body is the relative path as plain text. It is only
                                // gzip-compressed when longer than 150 bytes.
                                var updateFileResponse = client.Send(new HttpRequestMessage(HttpMethod.Post, "api/update/getfile?clientName=" + clientName)
                                {
                                    Content = new StringContent(file),
                                }, CancellationToken.None);
                                try
                                {
                                    var fullPath = System.IO.Path.Combine(currentPath, file);
                                    var directory = System.IO.Path.GetDirectoryName(fullPath);
                                    if (!System.IO.Directory.Exists(directory))
                                    {
                                        System.IO.Directory.CreateDirectory(directory);
                                    }
                                    // The body is written to a temporary file first, so the target
                                    // is overwritten only after the whole download is on disk.
                                    var tempFileName = System.IO.Path.GetTempFileName();
                                    using (var fs = new System.IO.FileStream(tempFileName,
                                    System.IO.FileMode.Create,
                                    System.IO.FileAccess.Write))
                                    {
                                        updateFileResponse.Content.ReadAsStreamAsync().Result.CopyTo(fs);
                                    }
                                    System.IO.File.Copy(tempFileName, fullPath, true);
                                    System.IO.File.Delete(tempFileName);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error("Ошибка записи файла", ex);
                                    MessageBox.Show(
                                        "Ошибка обновления модуля синхронизации с ГИС ЖКХ.\r\nНе удалось обновить один или несколько файлов. Возможно, что эти файлы уже используются в другом экземпляре модуля синхронизации. Попробуйте перезагрузить компьютер и повторно запустить синхронизацию с ГИС.",
                                        "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);

                                    Environment.ExitCode = -1;
                                    return Environment.ExitCode;
                                }
                                // Post-increment makes the first file show 0: with four files the
                                // bar shows 0, 25, 50 and 75. The decimal cast keeps the fraction
                                // before the final truncation to int.
                                form.progressBar1.Value = (int) (100*(decimal) index++/changedFiles.Count);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Ошибка загрузки файла", ex);
                                if (
                                    MessageBox.Show(
                                        "Ошибка обновления модуля синхронизации с ГИС ЖКХ.\r\nНе удалось загрузить файл обновлений. Проверьте наличие интернет-соединения. Повторить попытку загрузки?",
                                        "Ошибка обновления", MessageBoxButtons.YesNo, MessageBoxIcon.Error) ==
                                    DialogResult.No)
                                {
                                    Environment.ExitCode = -1;
                                    return Environment.ExitCode;
                                }
                                updateCompleted = false;
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    form.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-step handlers, such as a bad base64 hash or a path
                // error, are logged as fatal and rethrown to the caller.
                _logger.Fatal("Ошибка обновления программы", ex);
                Environment.ExitCode = -1;
                throw;
            }

            try
            {
                // Takes the first type named UIStarter in any namespace, ignoring case. GetMethod
                // finds a public StartUI, static or instance. The type needs a public
                // parameterless constructor, and StartUI must accept (string[], ILog) and return
                // an int for the cast to succeed.
                var assembly = System.Reflection.Assembly.LoadFrom(System.IO.Path.Combine(currentPath, uiLibraryName));
                var starterType =
                    assembly.GetTypes().FirstOrDefault(type => type.Name.Equals("UIStarter", StringComparison.InvariantCultureIgnoreCase));
                var starter = starterType?.GetMethod("StartUI");
                if (starter == null)
                    throw new Exception("Нарушена целостность программы: невозможно найти точку запуска программы");
                var instance = Activator.CreateInstance(starterType);
                Environment.ExitCode = (int) starter.Invoke(instance, new object[] { startArguments, _logger });
                return Environment.ExitCode;
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                _logger.Fatal("Ошибка запуска главного окна программы", ex);
                if (ex.InnerException is ApplicationException)
                {
                    MessageBox.Show(ex.InnerException?.Message);
                }
                else
                {
                    MessageBox.Show(
                        "Ошибка запуска главного окна модуля: " + ex.InnerException?.Message +
                        "\r\nОбратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example");
                }
                Environment.ExitCode = -1;
                return Environment.ExitCode;
            }
            catch (Exception ex)
            {
                _logger.Fatal("Ошибка запуска главного окна программы", ex);
                MessageBox.Show("Ошибка запуска главного окна модуля: " + ex.Message + "\r\nОбратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example");
                Environment.ExitCode = -1;
                return Environment.ExitCode;
            }
        }

        /// <summary>
        /// Shows the message first and then logs the exception object as fatal.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Произошла ошибка при запуске модуля: " + (e.ExceptionObject as Exception)?.Message + "\r\nОбратитесь к разработчику сервиса (000)000-00-00 или support@vendor.example");
            _logger.Fatal(null, e.ExceptionObject as Exception);
        }
    }
}
