/*
 * Holds the interface texts in English and Russian under short keys, choosing one by the Ru flag
 * on each call to T and filling {n} placeholders with string.Format. Size and Eta turn byte counts
 * and remaining seconds into the short pieces used in progress texts such as dl.detail.
 */
using System;
using System.Collections.Generic;

namespace FensaRex {
    static partial class Strings {
        /// <summary>
        /// Read on every call to T, Size and Eta, so a change affects only texts formatted
        /// afterwards; texts already shown keep their language.
        /// </summary>
        public static bool Ru = false;   // язык интерфейса

        /// <summary>
        /// Each array holds the English text at index 0 and the Russian text at index 1. The
        /// placeholders must match what callers pass to T: dl.detail expects four values,
        /// err.download two, and texts without placeholders none. A new key needs both entries,
        /// since T indexes the array directly.
        /// </summary>
        static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]> {
            { "title", new[] { "Syrovik.cc Launcher", "Syrovik.cc Launcher" } },
            { "subtitle", new[] { "Lineage II  ·  Interlude x1000 PvP",
                                  "Lineage II  ·  Interlude x1000 PvP" } },
            { "play", new[] { "PLAY", "ИГРАТЬ" } },
            { "check", new[] { "Check files", "Проверить файлы" } },
            { "site", new[] { "Website", "Сайт" } },
            { "welcome", new[] { "Welcome to Syrovik.cc! The launcher keeps your client up to date: just start it before playing.",
                                 "Добро пожаловать на Syrovik.cc! Лаунчер сам обновляет клиент — просто запускайте игру через него." } },

            { "st.manifest", new[] { "Checking for updates…", "Проверка обновлений…" } },
            { "st.self", new[] { "Updating the launcher…", "Обновление лаунчера…" } },
            { "st.scan", new[] { "Checking game files… {0}%", "Проверка файлов игры… {0}%" } },
            { "st.wait", new[] { "Close the game to install the update", "Закройте игру, чтобы установить обновление" } },
            { "st.download", new[] { "Downloading the update… {0}%", "Загрузка обновления… {0}%" } },
            { "st.done", new[] { "The game is up to date", "Игра обновлена" } },
            { "st.offline", new[] { "Update server is unavailable — you can still play",
                                    "Сервер обновлений недоступен — играть можно и так" } },
            { "st.error", new[] { "Update failed", "Ошибка обновления" } },
            { "st.noexe", new[] { "The game is not installed yet: press \"Check files\" when you are online",
                                  "Игра ещё не установлена: нажмите «Проверить файлы», когда будет интернет" } },
            { "dl.detail", new[] { "{0} of {1}  ·  {2}/s  ·  {3} left", "{0} из {1}  ·  {2}/с  ·  осталось {3}" } },
            { "scan.files", new[] { "{0} files to download", "Файлов к загрузке: {0}" } },

            { "err.signature", new[] { "The update list has an invalid signature. Download the launcher again from the website.",
                                       "Неверная подпись списка обновлений. Скачайте лаунчер заново с сайта." } },
            { "err.old", new[] { "The update server returned an outdated update list. Try again later.",
                                 "Сервер вернул устаревший список обновлений. Попробуйте позже." } },
            { "err.download", new[] { "Could not download {0}: {1}", "Не удалось скачать {0}: {1}" } },
            { "err.hash", new[] { "{0} arrived damaged", "{0} скачан с ошибкой" } },
            { "err.locked", new[] { "{0} is in use by another program. Close the game and try again.",
                                    "Файл {0} занят другой программой. Закройте игру и попробуйте снова." } },
            { "err.access", new[] { "No permission to write into {0}.", "Нет прав на запись в {0}." } },
            { "err.path", new[] { "The update list has a bad path: {0}", "В списке обновлений неверный путь: {0}" } },
            { "err.disk", new[] { "Not enough disk space: {0} needed", "Недостаточно места на диске: нужно {0}" } },

            { "ask.admin", new[] { "The launcher has no permission to update files in\n{0}\n\nRestart it as administrator?",
                                   "У лаунчера нет прав обновлять файлы в папке\n{0}\n\nПерезапустить его от имени администратора?" } },
            { "ask.cancel", new[] { "The update is still downloading. Stop it and exit?",
                                    "Обновление ещё загружается. Прервать и выйти?" } },
            { "ask.folder", new[] { "Choose your Lineage II Interlude client folder (the one that contains system and maps).",
                                    "Выберите папку клиента Lineage II Interlude (в ней лежат папки system и maps)." } },
            { "ask.notclient", new[] { "{0}\n\ndoes not look like a Lineage II client: there is no maps folder.\nThe launcher installs only the Syrovik.cc patch, the Interlude client must already be there.\n\nUse this folder anyway?",
                                       "{0}\n\nне похожа на клиент Lineage II: в ней нет папки maps.\nЛаунчер ставит только патч Syrovik.cc — клиент Interlude должен быть уже установлен.\n\nВсё равно использовать эту папку?" } },
            { "err.start", new[] { "Could not start the game: {0}", "Не удалось запустить игру: {0}" } },
        };

        /// <summary>Текст ключа на текущем языке, {n} заполняются из args.</summary>
        public static string T(string key, params object[] args) {
            // An unknown key throws KeyNotFoundException and fewer arguments than placeholders
            // throws FormatException. Example: T("err.download", "system/a.u", "timeout") with Ru
            // false gives "Could not download system/a.u: timeout".
            return string.Format(Texts[key][Ru ? 1 : 0], args);
        }

        /// <summary>Человекочитаемый размер (51.2 МБ).</summary>
        public static string Size(long bytes) {
            string[] u = Ru ? new[] { "Б", "КБ", "МБ", "ГБ" } : new[] { "B", "KB", "MB", "GB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit is GB, so larger sizes
            // stay in GB: 3,221,225,472 bytes gives 3.0 GB, and 5 TiB gives "5120 GB".
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // Bytes print whole. From KB up, values below 100 get one decimal and values of 100 or
            // more get none. Examples: 800 gives "800 B", 1536 gives "1.5 KB", 53,687,091 gives
            // "51.2 MB" and 512,000 gives "500 KB". The decimal separator follows the current
            // culture.
            return (i == 0 ? v.ToString("0") : v.ToString(v < 100 ? "0.0" : "0")) + " " + u[i];
        }

        /// <summary>Оставшееся время «м:сс» / «ч:мм:сс»; «—» при неизвестном или бесконечном.</summary>
        public static string Eta(double seconds) {
            // 359999 seconds is 99:59:59, the longest time the h:mm:ss form shows; anything
            // longer, NaN or infinite prints a dash.
            if (Double.IsNaN(seconds) || Double.IsInfinity(seconds) || seconds > 359999) return "—";
            // The fraction is truncated, so 59.9 seconds prints as 0:59.
            int s = (int)seconds;
            // Example: 75 gives "1:15" and 3725 gives "1:02:05", minutes and seconds padded to two
            // digits.
            return s >= 3600 ? string.Format("{0}:{1:00}:{2:00}", s / 3600, (s / 60) % 60, s % 60)
                             : string.Format("{0}:{1:00}", s / 60, s % 60);
        }
    }
}
