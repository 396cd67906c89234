/*
 * Holds every piece of user-facing text in four languages and returns the one for the current
 * language, with culture-aware number formatting. A single shared index, _cur, is set through Set
 * and read by every other member. That index picks the column in the string table D and the
 * culture used for formatting. T looks up a key, and F formats the result with that culture. Bytes
 * and Duration build size and remaining-time strings from unit and template keys in the same
 * table. Until Set is called, _cur keeps its default of 0, so text comes out in the first
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace L2Update
{
    /// <summary>
    /// Localization. Every string lives here and switches at runtime.
    /// </summary>
    internal static class L
    {
        // Language tags; the index selects the column in D and the formatting culture.
        public static readonly string[] Codes   = { "ru", "uk", "en", "es" };
        /// <summary>
        /// Short button captions that run parallel to Codes, so entry i here names the same
        /// language as Codes[i]. The index, not the text, ties them together, so reordering one
        /// array without the others would attach a label to the wrong language. Set matches only
        /// Codes, never these labels: Set("UA") looks for "ua", does not find it and falls back to
        /// index 0.
        /// </summary>
        public static readonly string[] Labels  = { "RU", "UA", "EN", "ES" };
        /// <summary>
        /// Native language names, again parallel to Codes, Labels, the D columns and the Culture
        /// switch. A fifth language needs a new entry in each of these and a fifth string in every
        /// D array; otherwise T would index past the end of some arrays.
        /// </summary>
        public static readonly string[] Names   = { "Русский", "Українська", "English", "Español" };

        /// <summary>
        /// Current language index, shared by every member and never reset here. It starts at 0 as a
        /// static int. Set only ever stores a value found in Codes or 0, so it always stays between
        /// 0 and Codes.Length - 1. That keeps Codes[_cur] and v[_cur] in T in range.
        /// </summary>
        static int _cur;

        /// <summary>
        /// Read-only view of the current column. Changing the language goes through Set, which
        /// keeps the value in range.
        /// </summary>
        public static int    Index { get { return _cur; } }
        /// <summary>
        /// Null becomes the empty string, which Array.IndexOf does not find, so the result is -1
        /// and the language falls back to 0. The code is lowercased with the invariant culture, so
        /// "EN" matches "en" and gives 2. No trimming or region stripping happens: "en-US" or " en"
        /// does not match and also falls back to 0. Each call replaces the index outright, so every
        /// later T, F, Bytes or Duration call uses the new language.
        /// </summary>
        public static void   Set(string code) { int i = Array.IndexOf(Codes, (code ?? "").ToLowerInvariant()); _cur = (i < 0) ? 0 : i; }
        /// <summary>
        /// Tag of the current language, such as "uk" when the index is 1. It always works because
        /// Set keeps the index inside Codes.
        /// </summary>
        public static string Code  { get { return Codes[_cur]; } }

        /// <summary>Formatting culture (decimal separator in sizes!).</summary>
        public static CultureInfo Culture
        {
            // Computed on every access, so it follows the latest Set without any cached field
            // here. CultureInfo.GetCultureInfo returns a read-only culture object that the
            // framework caches, so repeated reads do not build new cultures.
            get
            {
                // The case numbers must match the positions in Codes: 1 is "uk", 2 is "en", 3 is
                // "es". Index 0 ("ru") is handled by the default branch. This culture sets the
                // decimal separator and digit grouping in F and Bytes, so the same size reads
                // "1,4" in ru/uk/es and "1.4" in en.
                switch (_cur)
                {
                    // Index 1 in Codes, Ukrainian formatting.
                    case 1:  return CultureInfo.GetCultureInfo("uk-UA");
                    // Index 2 in Codes, which uses a dot as the decimal separator.
                    case 2:  return CultureInfo.GetCultureInfo("en-US");
                    // Index 3 in Codes, Spanish formatting.
                    case 3:  return CultureInfo.GetCultureInfo("es-ES");
                    // Covers index 0. It is also the fallback for any index the switch does not
                    // list, so the getter always returns a culture.
                    default: return CultureInfo.GetCultureInfo("ru-RU");
                }
            }
        }

        /// <summary>
        /// Key-to-translations table. Each array holds one string per language in the same order as
        /// Codes, so T can index it straight with _cur. Each array has exactly four entries; a
        /// shorter one would make T throw IndexOutOfRangeException for the later languages. Strings
        /// with {0}, {1} or {2} placeholders are meant for F, which fills them; read through T
        /// alone, the braces show as-is. The collection initializer calls Add for each entry, so a
        /// duplicate key would throw while the static class initializes, and every member of L
        /// would then fail with TypeInitializationException. Lookups use the default comparer,
        /// which is ordinal and case-sensitive.
        /// </summary>
        static readonly Dictionary<string, string[]> D = new Dictionary<string, string[]>
        {
            // --- navigation ---
            { "Nav_Home",  new[] { "Главная", "Головна", "Home", "Inicio" } },
            { "Nav_Reg",   new[] { "Регистрация", "Реєстрація", "Sign up", "Registro" } },
            { "Nav_Donate",new[] { "Пополнить баланс", "Поповнити баланс", "Top up", "Recargar saldo" } },
            { "Nav_About", new[] { "О сервере", "Про сервер", "About", "El servidor" } },
            { "Nav_Forum", new[] { "Форум", "Форум", "Forum", "Foro" } },

            // --- status card ---
            { "Card_Title",   new[] { "ОБНОВЛЕНИЕ КЛИЕНТА", "ОНОВЛЕННЯ КЛІЄНТА", "CLIENT UPDATE", "ACTUALIZACIÓN" } },
            { "Stat_Loaded",  new[] { "Загружено", "Завантажено", "Downloaded", "Descargado" } },
            { "Stat_Speed",   new[] { "Скорость", "Швидкість", "Speed", "Velocidad" } },
            { "Stat_Left",    new[] { "Осталось", "Залишилось", "Time left", "Restante" } },
            { "Stat_Of",      new[] { "{0} из {1}", "{0} з {1}", "{0} of {1}", "{0} de {1}" } },
            { "Stat_Files",   new[] { "Файлов", "Файлів", "Files", "Archivos" } },
            { "Stat_Checked", new[] { "Проверено", "Перевірено", "Checked", "Verificado" } },

            // --- buttons & chips ---
            { "Btn_Play",        new[] { "ИГРАТЬ", "ГРАТИ", "PLAY", "JUGAR" } },
            { "Btn_Updating",    new[] { "ОБНОВЛЕНИЕ", "ОНОВЛЕННЯ", "UPDATING", "ACTUALIZANDO" } },
            { "Btn_PausedBig",   new[] { "ПАУЗА", "ПАУЗА", "PAUSED", "EN PAUSA" } },
            { "Btn_Server",      new[] { "Сервер:", "Сервер:", "Server:", "Servidor:" } },
            { "Btn_Clan",        new[] { "Клановый патч", "Клановий патч", "Clan patch", "Parche del clan" } },
            { "Btn_Update",      new[] { "Обновить", "Оновити", "Update", "Actualizar" } },
            { "Btn_Pause",       new[] { "Пауза", "Пауза", "Pause", "Pausa" } },
            { "Btn_Resume",      new[] { "Продолжить", "Продовжити", "Resume", "Reanudar" } },
            { "Btn_Settings",    new[] { "Настройки", "Налаштування", "Settings", "Ajustes" } },
            { "Btn_Maintenance", new[] { "ТЕХРАБОТЫ", "ТЕХРОБОТИ", "MAINTENANCE", "MANTENIMIENTO" } },
            { "Chip_Ref",        new[] { "№ {0}", "№ {0}", "ID {0}", "ID {0}" } },

            // --- game-folder panel ---
            { "Inst_Folder",      new[] { "ПАПКА ИГРЫ", "ТЕКА ГРИ", "GAME FOLDER", "CARPETA DEL JUEGO" } },
            { "Inst_Change",      new[] { "Изменить…", "Змінити…", "Change…", "Cambiar…" } },
            { "Inst_Warn_Temp",   new[] {
                "Это временная папка (апдейтер запущен прямо из архива) — выберите другую.",
                "Це тимчасова тека (апдейтер запущено просто з архіву) — виберіть іншу.",
                "This is a temporary folder (the updater was started from inside an archive) — choose another one.",
                "Es una carpeta temporal (el actualizador se abrió desde un archivo comprimido): elija otra." } },
            { "Inst_Desktop",     new[] { "Ярлык на рабочем столе", "Ярлик на робочому столі", "Desktop shortcut", "Acceso directo en el escritorio" } },
            { "Inst_Failed",      new[] { "Не удалось подготовить папку: {0}", "Не вдалося підготувати теку: {0}", "Could not prepare the folder: {0}", "No se pudo preparar la carpeta: {0}" } },
            { "Inst_NoAccess",    new[] { "нет доступа, выберите другую папку", "немає доступу, виберіть іншу теку", "access denied, choose another folder", "acceso denegado, elija otra carpeta" } },
            { "Inst_Pick",        new[] { "Выберите папку с игрой {0}. Игры ещё нет — выберите пустую папку, игра скачается туда.", "Виберіть теку з грою {0}. Гри ще немає — виберіть порожню теку, гра завантажиться туди.", "Choose the {0} game folder. No game yet? Choose an empty folder and the game will be downloaded there.", "Elija la carpeta del juego {0}. ¿Aún no lo tiene? Elija una carpeta vacía y se descargará allí." } },
            { "St_NoGame",        new[] { "Игра не найдена", "Гру не знайдено", "Game not found", "Juego no encontrado" } },
            { "Det_NoGame",       new[] { "Апдейтер лежит не в папке с игрой", "Апдейтер лежить не в теці з грою", "The updater is not in the game folder", "El actualizador no está en la carpeta del juego" } },
            { "Det_Archive",      new[] { "Апдейтер запущен прямо из архива", "Апдейтер запущено просто з архіву", "The updater was started from inside an archive", "El actualizador se abrió desde un archivo comprimido" } },
            { "Det_FoundGame",    new[] { "Найдена игра: {0}", "Знайдено гру: {0}", "Game found: {0}", "Juego encontrado: {0}" } },
            { "Msg_NoGame",       new[] {
                "Положите апдейтер в папку с игрой или нажмите «Выбрать папку». Игры ещё нет — выберите пустую папку, игра скачается туда.",
                "Покладіть апдейтер у теку з грою або натисніть «Вибрати теку». Гри ще немає — виберіть порожню теку, гра завантажиться туди.",
                "Put the updater into the game folder or press “Choose folder”. No game yet? Choose an empty folder and the game will be downloaded there.",
                "Coloque el actualizador en la carpeta del juego o pulse «Elegir carpeta». ¿Aún no lo tiene? Elija una carpeta vacía y se descargará allí." } },
            { "Msg_NoGameFound",  new[] { "Нажмите «Выбрать папку» — найденная папка уже будет выбрана, останется нажать «ОК».", "Натисніть «Вибрати теку» — знайдену теку вже буде вибрано, залишиться натиснути «OK».", "Press “Choose folder” — the found folder is already selected, just click OK.", "Pulse «Elegir carpeta»: la carpeta encontrada ya estará seleccionada, solo pulse Aceptar." } },
            { "Btn_PickFolder",   new[] { "ВЫБРАТЬ ПАПКУ", "ВИБРАТИ ТЕКУ", "CHOOSE FOLDER", "ELEGIR CARPETA" } },
            { "Set_Open",         new[] { "Открыть", "Відкрити", "Open", "Abrir" } },
            { "Set_FolderHint", new[] { "здесь апдейтер обновляет игру", "тут апдейтер оновлює гру", "the game is updated here", "aquí se actualiza el juego" } },
            { "Main_Folder",      new[] { "Папка игры:", "Тека гри:", "Game folder:", "Carpeta del juego:" } },
            { "Btn_UpdateBig",    new[] { "ОБНОВИТЬ", "ОНОВИТИ", "UPDATE", "ACTUALIZAR" } },
            { "Btn_Download",     new[] { "СКАЧАТЬ ИГРУ", "ЗАВАНТАЖИТИ ГРУ", "DOWNLOAD GAME", "DESCARGAR JUEGO" } },
            { "St_Available",     new[] { "Доступно обновление", "Доступне оновлення", "Update available", "Actualización disponible" } },
            { "St_NotInstalled",  new[] { "Игра не установлена", "Гру не встановлено", "Game not installed", "Juego no instalado" } },
            { "Det_Available",    new[] { "Нажмите «Обновить» — скачается {0}", "Натисніть «Оновити» — завантажиться {0}", "Press “Update” to download {0}", "Pulse «Actualizar» para descargar {0}" } },
            { "Det_NotInstalled", new[] { "Нажмите «Скачать игру» — скачается {0}", "Натисніть «Завантажити гру» — завантажиться {0}", "Press “Download game” to download {0}", "Pulse «Descargar juego» para descargar {0}" } },
            { "Toast_Shortcut",   new[] { "Ярлык {0} создан на рабочем столе", "Ярлик {0} створено на робочому столі", "{0} shortcut added to the desktop", "Acceso directo de {0} creado en el escritorio" } },

            // --- game settings ---
            { "Set_Title",     new[] { "Настройки игры", "Налаштування гри", "Game settings", "Ajustes del juego" } },
            { "Set_Screen",    new[] { "ЭКРАН", "ЕКРАН", "SCREEN", "PANTALLA" } },
            { "Set_Mode",      new[] { "Режим", "Режим", "Mode", "Modo" } },
            { "Set_Full",      new[] { "Полный экран", "Повний екран", "Fullscreen", "Pantalla completa" } },
            { "Set_Window",    new[] { "В окне", "У вікні", "Windowed", "Ventana" } },
            { "Set_Res",       new[] { "Разрешение", "Роздільність", "Resolution", "Resolución" } },
            { "Set_Fps",       new[] { "Лимит FPS", "Ліміт FPS", "FPS limit", "Límite FPS" } },
            { "Set_FpsOff",    new[] { "Без лимита", "Без ліміту", "Unlimited", "Sin límite" } },
            { "Set_ScreenHint",new[] { "Применится при следующем запуске игры.", "Застосується під час наступного запуску гри.", "Applies the next time you start the game.", "Se aplica la próxima vez que inicie el juego." } },
            { "Set_NoGame",    new[] { "Станет доступно после установки игры.", "Стане доступно після встановлення гри.", "Available once the game is installed.", "Disponible cuando el juego esté instalado." } },
            { "Set_Mods",      new[] { "МОДЫ", "МОДИ", "MODS", "MODS" } },
            { "Set_ModsHint", new[] { "скачаются после сохранения", "завантажаться після збереження", "downloaded when you save", "se descargan al guardar" } },
            { "Set_NoMods", new[] { "Администрация пока не добавила моды.", "Адміністрація поки не додала моди.", "No mods have been added yet.", "Todavía no hay mods." } },
            { "Set_Other",     new[] { "ПРОЧЕЕ", "ІНШЕ", "OTHER", "OTROS" } },
            { "Set_Stats",     new[] { "Отправлять статистику и отчёты об ошибках", "Надсилати статистику та звіти про помилки", "Send statistics and error reports", "Enviar estadísticas e informes de errores" } },
            { "Set_StatsHint", new[] {
                "Анонимно: версия, итог обновления и ошибки с логом — администрация узнаёт о проблемах раньше.",
                "Анонімно: версія, результат оновлення та помилки з логом — адміністрація дізнається про проблеми раніше.",
                "Anonymous: version, update result and errors with the log — the admins learn about problems sooner.",
                "Anónimo: versión, resultado y errores con el registro; la administración se entera antes de los problemas." } },
            { "Set_Save",      new[] { "Сохранить", "Зберегти", "Save", "Guardar" } },
            { "Set_Cancel",    new[] { "Отмена", "Скасувати", "Cancel", "Cancelar" } },
            { "Set_Reset",     new[] { "Сбросить настройки игры", "Скинути налаштування гри", "Reset game settings", "Restablecer ajustes" } },
            { "Btn_CloseOnLaunch", new[] { "Закрыть апдейтер при запуске игры", "Закрити апдейтер під час запуску гри", "Close the updater when the game starts", "Cerrar el actualizador al iniciar el juego" } },

            { "Mirror_Auto",     new[] { "Auto", "Auto", "Auto", "Auto" } },
            { "Mirror_AutoHint", new[] { "самый быстрый", "найшвидший", "fastest", "el más rápido" } },
            { "Btn_SelfUpdate",  new[] { "Самообновление", "Самооновлення", "Self-update", "Autoactualizar" } },
            { "Chk_Debug",       new[] { "Debug режим", "Debug режим", "Debug mode", "Modo debug" } },
            { "Lnk_Help",        new[] { "Решение проблем запуска", "Вирішення проблем запуску", "Launch troubleshooting", "Problemas al iniciar" } },
            { "Copyright",       new[] { "Все права защищены © {0}", "Усі права захищено © {0}", "All rights reserved © {0}", "Todos los derechos reservados © {0}" } },
            { "Help_Title",      new[] { "Решение проблем запуска", "Вирішення проблем запуску", "Launch troubleshooting", "Problemas al iniciar" } },
            { "Help_1",          new[] { "Нажмите «Проверить файлы» — апдейтер пересчитает все файлы и докачает повреждённые.", "Натисніть «Перевірити файли» — апдейтер перевірить усі файли та докачає пошкоджені.", "Click “Check files” — the updater re-checks every file and re-downloads damaged ones.", "Pulse «Verificar archivos»: se revisarán todos los archivos y se descargarán los dañados." } },
            { "Help_2",          new[] { "Закройте все окна игры и запустите апдейтер от имени администратора.", "Закрийте всі вікна гри та запустіть апдейтер від імені адміністратора.", "Close all game windows and run the updater as administrator.", "Cierre todas las ventanas del juego y ejecute el actualizador como administrador." } },
            { "Help_3",          new[] { "Добавьте папку игры в исключения антивируса — он может блокировать файлы в system.", "Додайте теку гри до винятків антивірусу — він може блокувати файли в system.", "Add the game folder to your antivirus exclusions — it may block files in system.", "Añada la carpeta del juego a las exclusiones del antivirus: puede bloquear archivos de system." } },
            { "Help_4",          new[] { "Windows 11: если игру блокирует «Интеллектуальное управление приложениями», отключите его в «Безопасность Windows → Управление приложениями/браузером».", "Windows 11: якщо гру блокує «Інтелектуальне керування програмами», вимкніть його в «Безпека Windows → Керування програмами та браузером».", "Windows 11: if Smart App Control blocks the game, turn it off in Windows Security → App & browser control.", "Windows 11: si el Control inteligente de aplicaciones bloquea el juego, desactívelo en Seguridad de Windows → Control de aplicaciones y navegador." } },
            { "Help_5",          new[] { "Не помогло — нажмите «Сообщить о проблеме»: отчёт с логом сразу уйдёт администрации, а его номер скопируется — назовите его в поддержке.", "Не допомогло — натисніть «Повідомити про проблему»: звіт із логом одразу піде адміністрації, а його номер скопіюється — назвіть його в підтримці.", "Still stuck? Click “Report a problem”: a report with the log goes straight to the admins and its ID is copied — mention it to support.", "¿Sigue sin funcionar? Pulse «Informar de un problema»: el informe con el registro llega a la administración y su ID se copia; indíquelo al soporte." } },
            { "Help_Check",      new[] { "Проверить файлы", "Перевірити файли", "Check files", "Verificar archivos" } },
            { "Help_Report",     new[] { "Сообщить о проблеме", "Повідомити про проблему", "Report a problem", "Informar de un problema" } },
            { "Toast_Report",    new[] { "Архив {0} на рабочем столе — отправьте его в поддержку", "Архів {0} на робочому столі — надішліть його в підтримку", "{0} is on your desktop — send it to support", "{0} está en el escritorio: envíelo al soporte" } },
            { "Toast_Rollback",  new[] { "Новая версия апдейтера не запустилась — вернули прежнюю", "Нова версія апдейтера не запустилася — повернули попередню", "The new updater failed to start — the previous version is restored", "La nueva versión no arrancó: se restauró la anterior" } },
            { "Help_Close",      new[] { "Закрыть", "Закрити", "Close", "Cerrar" } },
            { "St_Idle",      new[] { "Готов к проверке", "Готовий до перевірки", "Ready to check", "Listo para verificar" } },
            { "Det_Idle",     new[] { "Проверка файлов ещё не выполнялась", "Перевірка файлів ще не виконувалась", "Files have not been checked yet", "Los archivos aún no se han verificado" } },
            { "St_Config",    new[] { "Получение списка обновлений…", "Отримання списку оновлень…", "Fetching update info…", "Obteniendo actualizaciones…" } },
            { "St_SelfUpdate",new[] { "Обновление апдейтера…", "Оновлення апдейтера…", "Updating the updater…", "Actualizando el actualizador…" } },
            { "St_Mirrors",   new[] { "Выбор сервера загрузки…", "Вибір сервера завантаження…", "Choosing download server…", "Eligiendo servidor de descarga…" } },
            { "St_Manifest",  new[] { "Загрузка списка файлов…", "Завантаження списку файлів…", "Loading file list…", "Cargando lista de archivos…" } },
            { "St_Checking",  new[] { "Проверка файлов", "Перевірка файлів", "Checking files", "Verificando archivos" } },
            { "St_Downloading", new[] { "Загрузка обновления", "Завантаження оновлення", "Downloading update", "Descargando actualización" } },
            { "St_Paused",    new[] { "Пауза", "Пауза", "Paused", "En pausa" } },
            { "Det_Paused",   new[] { "Докачка продолжится с того же места", "Продовжиться з того ж місця", "Resumes where it stopped", "Se reanudará donde se detuvo" } },
            { "St_UpToDate",  new[] { "Игра обновлена", "Гру оновлено", "Game is up to date", "Juego actualizado" } },
            { "St_Updated",   new[] { "Обновление завершено", "Оновлення завершено", "Update complete", "Actualización completa" } },
            { "St_Partial",   new[] { "Обновление завершено с ошибками", "Оновлення завершено з помилками", "Update finished with errors", "Actualización con errores" } },
            { "St_Canceled",  new[] { "Обновление отменено", "Оновлення скасовано", "Update canceled", "Actualización cancelada" } },
            { "St_Error",     new[] { "Ошибка обновления", "Помилка оновлення", "Update error", "Error de actualización" } },
            { "St_Offline",    new[] { "Нет связи с сервером", "Немає зв'язку з сервером", "Server unreachable", "Sin conexión con el servidor" } },
            { "St_Restart",    new[] { "Перезапуск апдейтера…", "Перезапуск апдейтера…", "Restarting updater…", "Reiniciando…" } },
            { "Det_Ready",    new[] { "Можно играть. Приятной игры!", "Можна грати. Приємної гри!", "You can play now. Have fun!", "Ya puede jugar. ¡Que se divierta!" } },
            { "St_Maintenance", new[] { "Технические работы", "Технічні роботи", "Maintenance", "Mantenimiento" } },
            { "Det_Maintenance", new[] { "Игра обновлена, вход временно закрыт", "Гру оновлено, вхід тимчасово закрито", "Game updated, login temporarily closed", "Juego actualizado, acceso cerrado temporalmente" } },
            { "Msg_Maintenance", new[] {
                "На сервере идут технические работы. Кнопка «Играть» включится сама, как только они закончатся.",
                "На сервері тривають технічні роботи. Кнопка «Грати» ввімкнеться сама, щойно вони завершаться.",
                "The server is under maintenance. The Play button unlocks by itself as soon as it is over.",
                "El servidor está en mantenimiento. El botón Jugar se activará solo en cuanto termine." } },
            { "Det_Files",    new[] { "{0} из {1} файлов", "{0} з {1} файлів", "{0} of {1} files", "{0} de {1} archivos" } },
            { "Det_Failed",   new[] { "Не обновлено файлов: {0}.", "Не оновлено файлів: {0}.", "Files not updated: {0}.", "Archivos sin actualizar: {0}." } },
            { "Toast_UpdaterCurrent", new[] { "Установлена последняя версия апдейтера", "Встановлено останню версію апдейтера", "You have the latest updater", "Tiene la última versión del actualizador" } },
            { "Toast_Reset",    new[] { "Настройки игры сброшены: {0} файл(ов), копия в .l2update", "Налаштування гри скинуто: {0} файл(ів), копія в .l2update", "Game settings reset: {0} file(s), backup in .l2update", "Ajustes restablecidos: {0} archivo(s), copia en .l2update" } },
            { "Ask_Reset",      new[] {
                "Сбросить настройки игры (графика, окна, клавиши, чат-фильтр) к стандартным?\n\nТекущие настройки сохранятся в резервную копию в папке .l2update.",
                "Скинути налаштування гри (графіка, вікна, клавіші, чат-фільтр) до стандартних?\n\nПоточні налаштування збережуться в резервну копію в теці .l2update.",
                "Reset game settings (graphics, windows, keys, chat filter) to defaults?\n\nYour current settings will be backed up to the .l2update folder.",
                "¿Restablecer los ajustes del juego (gráficos, ventanas, teclas, filtro de chat)?\n\nLos actuales se guardarán en la carpeta .l2update." } },
            { "Toast_ClanOn",   new[] { "Клановый патч включён", "Клановий патч увімкнено", "Clan patch enabled", "Parche del clan activado" } },
            { "Toast_ClanOff",  new[] { "Клановый патч выключен", "Клановий патч вимкнено", "Clan patch disabled", "Parche del clan desactivado" } },
            { "Toast_NoClan",   new[] { "На сервере пока нет кланового патча", "На сервері поки немає кланового патча", "No clan patch on the server yet", "Aún no hay parche del clan" } },
            { "Toast_DebugOn",  new[] { "Debug режим включён: подробный лог в updater.log", "Debug режим увімкнено: докладний лог в updater.log", "Debug mode on: detailed log in updater.log", "Modo debug activado: registro detallado en updater.log" } },
            { "Toast_DebugOff", new[] { "Debug режим выключен", "Debug режим вимкнено", "Debug mode off", "Modo debug desactivado" } },
            { "Toast_Mirror",   new[] { "Сервер загрузки: {0}", "Сервер завантаження: {0}", "Download server: {0}", "Servidor de descarga: {0}" } },
            { "Toast_Busy",     new[] { "Дождитесь окончания обновления", "Дочекайтеся завершення оновлення", "Wait for the update to finish", "Espere a que termine la actualización" } },
            { "Toast_Saved",    new[] { "Настройки сохранены", "Налаштування збережено", "Settings saved", "Ajustes guardados" } },
            { "Toast_SavedScreen", new[] { "Сохранено — применится при следующем запуске игры", "Збережено — застосується під час наступного запуску гри", "Saved — applies the next time you start the game", "Guardado: se aplica al iniciar el juego" } },
            { "Toast_SavedApply", new[] { "Настройки сохранены, применяем…", "Налаштування збережено, застосовуємо…", "Settings saved, applying…", "Ajustes guardados, aplicando…" } },
            { "Toast_SavedLater", new[] { "Сохранено — применится сразу после обновления", "Збережено — застосується одразу після оновлення", "Saved — applies right after the update", "Guardado: se aplica tras la actualización" } },
            { "Toast_MaintEnd", new[] { "Технические работы завершены — можно играть!", "Технічні роботи завершено — можна грати!", "Maintenance is over — you can play!", "El mantenimiento ha terminado: ¡a jugar!" } },
            { "Toast_Ref",    new[] { "Номер {0} скопирован — назовите его в поддержке", "Номер {0} скопійовано — назвіть його в підтримці", "{0} copied — mention it to support", "{0} copiado: indíquelo al soporte" } },
            { "Toast_ReportSent", new[] { "Отчёт {0} отправлен администрации, номер скопирован", "Звіт {0} надіслано адміністрації, номер скопійовано", "Report {0} sent to the admins, ID copied", "Informe {0} enviado; ID copiado" } },
            { "Err_Network",  new[] { "Не удалось получить список обновлений. Проверьте интернет и повторите попытку.", "Не вдалося отримати список оновлень. Перевірте інтернет і спробуйте ще раз.", "Could not load the update list. Check your internet connection and try again.", "No se pudo obtener la lista de actualizaciones. Compruebe su conexión e inténtelo de nuevo." } },
            { "Err_Download", new[] { "Не удалось скачать обновление. Проверьте интернет и повторите попытку.", "Не вдалося завантажити оновлення. Перевірте інтернет і спробуйте ще раз.", "Could not download the update. Check your internet connection and try again.", "No se pudo descargar la actualización. Compruebe su conexión e inténtelo de nuevo." } },
            { "Err_GameRunning", new[] { "Игра запущена из этой папки. Закройте игру и повторите обновление.", "Гру запущено з цієї теки. Закрийте гру та повторіть оновлення.", "The game is running from this folder. Close it and try again.", "El juego se está ejecutando desde esta carpeta. Ciérrelo e inténtelo de nuevo." } },
            { "Err_Disk",     new[] { "Недостаточно места на диске: нужно ещё {0}.", "Недостатньо місця на диску: потрібно ще {0}.", "Not enough disk space: {0} more is needed.", "Espacio insuficiente: faltan {0}." } },
            { "Err_DiskFull", new[] { "Недостаточно места на диске. Освободите место и повторите обновление.", "Недостатньо місця на диску. Звільніть місце та повторіть оновлення.", "Not enough disk space. Free some space and run the update again.", "Espacio insuficiente en disco. Libere espacio y vuelva a actualizar." } },
            { "Err_Access",   new[] { "Нет доступа к папке игры. Запустите апдейтер от имени администратора или перенесите игру из Program Files.", "Немає доступу до теки гри. Запустіть апдейтер від імені адміністратора або перенесіть гру з Program Files.", "No access to the game folder. Run the updater as administrator or move the game out of Program Files.", "Sin acceso a la carpeta del juego. Ejecute como administrador o mueva el juego fuera de Program Files." } },
            { "Err_Busy",     new[] { "Файлы игры заняты другой программой. Закройте игру и проверьте настройки антивируса.", "Файли гри зайняті іншою програмою. Закрийте гру та перевірте налаштування антивірусу.", "Game files are in use. Close the game and check your antivirus settings.", "Los archivos están en uso. Cierre el juego y revise su antivirus." } },
            { "Err_Corrupt",  new[] { "Скачанные файлы повреждены. Запустите обновление ещё раз.", "Завантажені файли пошкоджені. Запустіть оновлення ще раз.", "Downloaded files are corrupted. Run the update again.", "Los archivos descargados están dañados. Vuelva a actualizar." } },
            { "Err_Unsafe",   new[] { "Папка игры содержит ссылки на другие папки — такие файлы пропущены.", "Тека гри містить посилання на інші теки — такі файли пропущено.", "The game folder contains links to other folders — those files were skipped.", "La carpeta contiene enlaces a otras carpetas; esos archivos se omitieron." } },
            { "Err_Antivirus", new[] {
                "Антивирус удалил или заблокировал файлы игры: {0}. Добавьте папку игры в исключения антивируса и нажмите «Обновить».",
                "Антивірус видалив або заблокував файли гри: {0}. Додайте теку гри до винятків антивірусу та натисніть «Оновити».",
                "Your antivirus deleted or blocked game files: {0}. Add the game folder to your antivirus exclusions and click “Update”.",
                "El antivirus eliminó o bloqueó archivos del juego: {0}. Añada la carpeta a las exclusiones del antivirus y pulse «Actualizar»." } },
            { "Err_Tls", new[] {
                "Не удалось установить защищённое соединение. Проверьте дату и время на компьютере; если антивирус проверяет HTTPS-трафик — отключите эту проверку.",
                "Не вдалося встановити захищене з'єднання. Перевірте дату й час на комп'ютері; якщо антивірус перевіряє HTTPS-трафік — вимкніть цю перевірку.",
                "Could not establish a secure connection. Check the date and time on your PC; if your antivirus scans HTTPS traffic, turn that off.",
                "No se pudo establecer una conexión segura. Compruebe la fecha y hora del PC; si el antivirus analiza el tráfico HTTPS, desactívelo." } },
            { "Err_Clock", new[] {
                "На компьютере неверная дата ({0}), из-за этого сервер не принимает соединение. Исправьте дату и время в Windows и нажмите «Обновить».",
                "На комп'ютері неправильна дата ({0}), через це сервер не приймає з'єднання. Виправте дату й час у Windows та натисніть «Оновити».",
                "Your PC date is wrong ({0}), so the server refuses the connection. Fix the date and time in Windows and click “Update”.",
                "La fecha del PC es incorrecta ({0}) y el servidor rechaza la conexión. Corrija la fecha y hora y pulse «Actualizar»." } },
            { "Err_GameCrashed", new[] { "Игра закрылась сразу после запуска (код {0}).", "Гра закрилася одразу після запуску (код {0}).", "The game closed right after starting (code {0}).", "El juego se cerró justo al iniciarse (código {0})." } },
            { "Err_LaunchBlocked", new[] {
                "Windows заблокировала запуск игры (Интеллектуальное управление приложениями или политика безопасности). Смотрите шаг 4.",
                "Windows заблокувала запуск гри (Інтелектуальне керування програмами або політика безпеки). Дивіться крок 4.",
                "Windows blocked the game (Smart App Control or a security policy). See step 4.",
                "Windows bloqueó el juego (Control inteligente de aplicaciones o una directiva). Vea el paso 4." } },
            { "Err_LaunchVirus", new[] {
                "Антивирус не даёт запустить игру. Добавьте папку игры в исключения антивируса и нажмите «Проверить файлы».",
                "Антивірус не дає запустити гру. Додайте теку гри до винятків антивірусу та натисніть «Перевірити файли».",
                "Your antivirus is preventing the game from starting. Add the game folder to its exclusions and click “Check files”.",
                "El antivirus impide iniciar el juego. Añada la carpeta a sus exclusiones y pulse «Verificar archivos»." } },
            { "Err_LaunchMissing", new[] { "Файл игры отсутствует или повреждён. Нажмите «Проверить файлы».", "Файл гри відсутній або пошкоджений. Натисніть «Перевірити файли».", "The game file is missing or damaged. Click “Check files”.", "Falta el archivo del juego o está dañado. Pulse «Verificar archivos»." } },
            { "Err_SelfUpdateRequired", new[] {
                "Вышла новая версия апдейтера, но скачать её не удалось. Без неё игра не запустится — проверьте интернет и нажмите «Обновить».",
                "Вийшла нова версія апдейтера, але завантажити її не вдалося. Без неї гра не запуститься — перевірте інтернет і натисніть «Оновити».",
                "A new updater version is out but could not be downloaded. The game will not start without it — check your connection and click “Update”.",
                "Hay una nueva versión del actualizador, pero no se pudo descargar. Sin ella el juego no se inicia: compruebe la conexión y pulse «Actualizar»." } },
            { "Err_SelfUpdate", new[] { "Не удалось обновить апдейтер. Проверьте интернет и повторите попытку.", "Не вдалося оновити апдейтер. Перевірте інтернет і спробуйте ще раз.", "Could not update the updater. Check your connection and try again.", "No se pudo actualizar el actualizador. Inténtelo de nuevo." } },
            { "Err_Unknown",   new[] { "Непредвиденная ошибка: {0}", "Непередбачена помилка: {0}", "Unexpected error: {0}", "Error inesperado: {0}" } },

            { "Ask_Install",   new[] {
                "Игра не найдена в папке:\n{0}\n\nСкачать игру сюда? Будет загружено около {1}.\n\nСовет: лучше положить апдейтер в отдельную пустую папку, например D:\\Games\\{2}.",
                "Гру не знайдено в теці:\n{0}\n\nЗавантажити гру сюди? Буде завантажено близько {1}.\n\nПорада: краще покласти апдейтер в окрему порожню теку, наприклад D:\\Games\\{2}.",
                "The game was not found in:\n{0}\n\nDownload the game here? About {1} will be downloaded.\n\nTip: put the updater into a separate empty folder, e.g. D:\\Games\\{2}.",
                "No se encontró el juego en:\n{0}\n\n¿Descargarlo aquí? Se descargarán unos {1}.\n\nConsejo: coloque el actualizador en una carpeta vacía, p. ej. D:\\Games\\{2}." } },
            { "Ask_PlayOffline", new[] { "Не удалось проверить обновления. Запустить игру без обновления?", "Не вдалося перевірити оновлення. Запустити гру без оновлення?", "Could not check for updates. Start the game anyway?", "No se pudieron comprobar las actualizaciones. ¿Iniciar el juego de todos modos?" } },
            { "Ask_Admin",     new[] { "Нет прав на запись в папку:\n{0}\n\nПерезапустить апдейтер от имени администратора?", "Немає прав на запис у теку:\n{0}\n\nПерезапустити апдейтер від імені адміністратора?", "No write access to:\n{0}\n\nRestart the updater as administrator?", "Sin permiso de escritura en:\n{0}\n\n¿Reiniciar como administrador?" } },
            { "Msg_LaunchFailed", new[] { "Не удалось запустить игру:\n{0}", "Не вдалося запустити гру:\n{0}", "Could not start the game:\n{0}", "No se pudo iniciar el juego:\n{0}" } },

            { "U_B",  new[] { "Б", "Б", "B", "B" } },
            { "U_KB", new[] { "КБ", "КБ", "KB", "KB" } },
            { "U_MB", new[] { "МБ", "МБ", "MB", "MB" } },
            { "U_GB", new[] { "ГБ", "ГБ", "GB", "GB" } },

            { "D_Sec",     new[] { "{0} сек", "{0} с", "{0} s", "{0} s" } },
            { "D_Min",     new[] { "{0} мин", "{0} хв", "{0} min", "{0} min" } },
            { "D_HourMin", new[] { "{0} ч {1} мин", "{0} год {1} хв", "{0} h {1} min", "{0} h {1} min" } },
        };

        /// <summary>Localized string for the current language (the key itself if it is missing).</summary>
        public static string T(string key)
        {
            // Filled by TryGetValue with the four-language array when the key exists.
            string[] v;
            // A missing key returns the key itself, so an unknown or misspelled key shows up in
            // the UI as its own name instead of throwing. The match is case-sensitive, so
            // "nav_home" is not found and comes back unchanged. A null key is not guarded here;
            // Dictionary.TryGetValue throws ArgumentNullException for it.
            return D.TryGetValue(key, out v) ? v[_cur] : key;
        }

        /// <summary>Localized format string, e.g. F("Stat_Of", 3, 15).</summary>
        public static string F(string key, params object[] args)
        {
            // Formats the localized template with the current Culture, so numbers in args get that
            // language's separators. For example, F("Stat_Of", 3, 15) gives "3 of 15" with index 2
            // and "3 из 15" with index 0. If the key is missing, the returned key has no
            // placeholders and the args are ignored. If args has fewer items than the highest
            // placeholder needs, string.Format throws FormatException; for example, F("D_HourMin",
            // 1) lacks {1}.
            return string.Format(Culture, T(key), args);
        }

        /// <summary>Human-readable size ("1,4 ГБ"), localized units and separator.</summary>
        public static string Bytes(long b)
        {
            // Built on each call from the current language, so a language switch changes the units
            // at once. The order of entries sets the scale: each step up divides by 1024.
            string[] u = { T("U_B"), T("U_KB"), T("U_MB"), T("U_GB") };
            // Converts to double so the divisions below keep the fraction needed for one-decimal
            // output.
            double x = b;
            int i = 0;
            // Divides by 1024 until the value drops below 1024 or the largest unit is reached, so
            // i ends between 0 and 3. Sizes of 1024 GB and more stay in GB: 2 TiB is shown as
            // "2048 GB". Negative and zero inputs never enter the loop and stay in bytes, as in "0
            // B".
            while (x >= 1024.0 && i < u.Length - 1) { x /= 1024.0; i++; }
            // Bytes (i == 0) are always whole numbers. Larger units get one decimal below 100 and
            // none from 100 up. Example: 1,500,000,000 bytes → 1,464,843.75 KB → 1,430.51 MB →
            // 1.397 GB (i = 3). That is under 100, so "0.0" gives "1,4 ГБ" with index 0 and "1.4
            // GB" with index 2. Further examples: 157,286,400 bytes is exactly 150 MB, which is
            // 100 or more, so it shows "150 MB"; 1023 bytes shows "1023 B". Rounding happens after
            // unit selection, so 1,048,575 bytes (1023.999 KB) prints as "1024 KB".
            return string.Format(Culture, i == 0 ? "{0:0} {1}" : (x >= 100 ? "{0:0} {1}" : "{0:0.0} {1}"), x, u[i]);
        }

        /// <summary>Coarse remaining-time string ("3 min", "1 h 12 min").</summary>
        public static string Duration(double seconds)
        {
            // Returns an empty string for values that cannot be shown as a time: NaN, either
            // infinity, or anything negative. A rate of zero in a division, for example, gives
            // infinity, and this turns it into a blank field rather than a huge or nonsensical
            // number.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "";
            // Rounds up to whole seconds, so 0.2 becomes 1 and 59.1 becomes 60. The estimate never
            // shows less time than remains.
            long s = (long)Math.Ceiling(seconds);
            // Below one minute the time is shown in seconds. The Max turns an exact 0 into "1 s",
            // so the shortest output is one second, never zero.
            if (s < 60) return F("D_Sec", Math.Max(1, s));
            // Minutes are rounded up: 61 s gives (61 + 59) / 60 = 2, shown as "2 min", and 3599 s
            // gives "60 min". A partial minute therefore counts as a whole one.
            if (s < 3600) return F("D_Min", (s + 59) / 60);
            // From one hour up, the hours come from integer division and the minutes from the
            // remainder, with the minutes truncated, not rounded. For example, 4330 s gives 4330 /
            // 3600 = 1 hour, a remainder of 730 and 730 / 60 = 12, shown as "1 h 12 min". At
            // exactly 3600 s the result is "1 h 0 min", while 3599 s just below reads "60 min".
            return F("D_HourMin", s / 3600, (s % 3600) / 60);
        }
    }
}
