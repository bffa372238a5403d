/*
 * Supplies the user-interface text in three languages. An instance holds the current language code
 * and resolves keys against a static table that stores English, Romanian and Russian text for each
 * key. The indexer and Format both call the static Get with the current code, so after Use
 * switches the language, every later lookup returns the new text. Use then raises a change
 * notification for the indexer so bound text can be re-read. Get falls back to English for
 * unrecognized codes or blank translations, and to the key itself for unknown keys, so a missing
 * entry shows its raw key instead of failing.
 */
using System.Collections.Generic;

namespace Talnozo.UI;

/// <summary>
/// Observable instance that the UI can bind to through its indexer. The translations themselves are
/// static and shared by all instances; each instance only carries its own Language.
/// </summary>
public sealed class Strings : Observable
{
    /// <summary>
    /// Stores the code exactly as given, with no check against Languages. An unrecognized code,
    /// including null, is kept and simply makes every lookup resolve to English, because Get's
    /// switch sends anything other than "ru" or "ro" to the English arm.
    /// </summary>
    public Strings(string language)
    {
        // Assigned directly, without calling Changed. Only Use notifies about a language switch.
        Language = language;
    }

    /// <summary>
    /// Has a private setter, so outside code changes it only through Use. Codes are compared
    /// case-sensitively in Get, so "RU" is treated as English.
    /// </summary>
    public string Language { get; private set; }

    /// <summary>
    /// Reads Language at each call and caches nothing, so the result always follows the latest Use.
    /// Returns the raw template, so placeholders stay literal: in English, this["Results"] yields
    /// "{0} results". A null key throws, because Dictionary lookups reject null keys.
    /// </summary>
    public string this[string key] => Get(Language, key);

    /// <summary>
    /// Fills a template's placeholders via string.Format, which formats numbers with the current
    /// culture rather than the selected Language. For example, Format("Page", 2, 5) gives "Page 2
    /// of 5" with "en" and "Страница 2 из 5" with "ru". If the key is unknown, the key itself
    /// becomes the format string, so the values are ignored unless it contains braces. Passing
    /// fewer values than the template's highest index, such as one value for "ImportComplete",
    /// throws FormatException.
    /// </summary>
    public string Format(string key, params object[] values) => string.Format(this[key], values);

    /// <summary>
    /// Switches the display language for every later lookup through this instance. The value is not
    /// validated, and the notification is raised even when it equals the current language.
    /// </summary>
    public void Use(string value)
    {
        // Set before notifying, so any binding that re-reads the indexer in response to Changed
        // already sees the new language.
        Language = value;
        // "Item[]" is the conventional property name for an indexer in property-change
        // notifications. Bindings written as [Key] therefore refresh all at once, without listing
        // each key. No separate notification is raised for Language itself.
        Changed("Item[]");
    }

    /// <summary>
    /// Resolves one key in three steps: first the table lookup, then the language choice, then the
    /// blank-text fallback. It is static, so code without a Strings instance can translate for an
    /// explicit language code. It reads only the table and no instance state.
    /// </summary>
    public static string Get(string language, string key)
    {
        // An unknown key returns the key unchanged instead of throwing or returning empty, so a
        // typo shows up on screen as its raw name. For example, Get("en", "Missing") returns
        // "Missing". Lookup is case-sensitive under the default string comparer, so "search" does
        // not find "Search".
        if (!Labels.TryGetValue(key, out var label)) return key;
        // Only the exact codes "ru" and "ro" pick a translation. "en", any other string and null
        // all take the discard arm and get English. Adding a language therefore needs a new arm
        // here, a new tuple field in Labels and an entry in Languages.
        var value = language switch
        {
            "ru" => label.Russian,
            "ro" => label.Romanian,
            _ => label.English
        };
        // A translation that is null, empty or only whitespace falls back to the English text of
        // the same key. For example, a table entry of ("Close", "", "Закрыть") looked up with "ro"
        // returns "Close". If the English text itself is blank, that blank text is returned.
        return string.IsNullOrWhiteSpace(value) ? label.English : value;
    }

    /// <summary>
    /// The selectable languages, in the order en, ru, ro, which is the order a picker built from
    /// this list would show. The first argument of each entry is one of the codes Get resolves. The
    /// second is the language's own name, so it reads the same whichever language is active.
    /// Nothing in this class ties this list to the switch in Get, so the two must be kept in step
    /// by hand.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English"),
        new("ru", "Русский"),
        new("ro", "Română")
    ];

    /// <summary>
    /// Maps each key to its English, Romanian and Russian text, in that tuple order, which differs
    /// from the en, ru, ro order of Languages. A new entry must therefore give Romanian second and
    /// Russian third, or the two languages will show each other's text. The initializer uses
    /// indexer assignment, so a repeated key silently replaces the earlier entry instead of
    /// throwing. Templates with {0} or {1} are meant for Format, and a literal brace in any text
    /// would need doubling for string.Format. The table is private and only read in Get after
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Romanian, string Russian)> Labels = new()
    {
        ["AccessNoticeTitle"] = ("License action required", "Este necesara o actiune pentru licenta", "Требуется действие с лицензией"),
        ["AccessNoticeSuccessTitle"] = ("License updated", "Licenta a fost actualizata", "Лицензия обновлена"),
        ["AccessNoticeWorking"] = ("Checking the license. This will not repeat the blocked action.", "Licenta este verificata. Actiunea blocata nu va fi repetata automat.", "Проверка лицензии. Заблокированное действие не будет повторено автоматически."),
        ["AccessNoticeSignIn"] = ("Sign in to use {0}.", "Conecteaza-te pentru a folosi {0}.", "Войдите в учетную запись, чтобы использовать {0}."),
        ["AccessNoticeRefresh"] = ("{0} is locked until the license is verified. Update the license, then retry the action.", "{0} este blocat pana la verificarea licentei. Actualizeaza licenta, apoi repeta actiunea.", "{0} заблокирован до проверки лицензии. Обновите лицензию и повторите действие."),
        ["AccessNoticeNetwork"] = ("{0} is unavailable because the license could not be checked. Check the connection and try again later.", "{0} nu este disponibil deoarece licenta nu a putut fi verificata. Verifica conexiunea si incearca din nou mai tarziu.", "{0} недоступен: не удалось проверить лицензию. Проверьте подключение и повторите позже."),
        ["AccessNoticeDeviceLimit"] = ("{0} is locked because the device limit was reached. Open Account settings and review your installations. TALNOZO will not remove a device automatically.", "{0} este blocat deoarece limita de dispozitive a fost atinsa. Deschide setarile contului si verifica instalarile. TALNOZO nu va elimina automat un dispozitiv.", "{0} заблокирован: достигнут лимит устройств. Откройте настройки аккаунта и проверьте установки. TALNOZO не будет удалять устройства автоматически."),
        ["AccessNoticeExpired"] = ("{0} is unavailable because the license or trial has expired. Review or activate access in Account settings.", "{0} nu este disponibil deoarece licenta sau trialul a expirat. Verifica sau activeaza accesul in setarile contului.", "{0} недоступен: лицензия или пробный период истекли. Проверьте или активируйте доступ в настройках аккаунта."),
        ["AccessNoticeNotCovered"] = ("The current license does not allow {0}. Review the account or activate an eligible license.", "Licenta curenta nu permite {0}. Verifica contul sau activeaza o licenta eligibila.", "Текущая лицензия не разрешает использовать {0}. Проверьте аккаунт или активируйте подходящую лицензию."),
        ["AccessNoticeSuccess"] = ("License updated. Retry {0}.", "Licenta a fost actualizata. Repeta {0}.", "Лицензия обновлена. Повторите действие: {0}."),
        ["AccessNoticeOpenSettings"] = ("Open Account settings", "Deschide setarile contului", "Открыть настройки аккаунта"),
        ["AccessNoticeClose"] = ("Close", "Inchide", "Закрыть"),
        ["AccessFeatureFamilyImport"] = ("family import", "importul familiei", "импорт семейства"),
        ["AccessFeatureMaterialEditing"] = ("material editing", "editarea materialelor", "редактирование материалов"),
        ["AccessFeatureMaterialPainting"] = ("material painting", "aplicarea materialelor", "окраска материалами"),
        ["AccessFeatureEyedropper"] = ("the eyedropper", "pipeta", "пипетку"),
        ["AccessFeatureColorTools"] = ("color tools", "instrumentele de culoare", "инструменты цвета"),
        ["AccessFeaturePremium"] = ("this feature", "aceasta functie", "эту функцию"),
        ["AccountGeneralScope"] = ("TALNOZO account", "Cont TALNOZO", "Учетная запись TALNOZO"),
        ["AccountGeneralHint"] = ("Signed-in TALNOZO account. Trial or activated license.", "Cont TALNOZO conectat. Trial sau licenta activata.", "Подключенная учетная запись TALNOZO. Пробная или активированная лицензия."),
        ["AccountGeneralUpdateHint"] = (
            "Refresh the verified license or recover an interrupted activation. Trial dates are not reset.",
            "Actualizeaza licenta verificata sau reia activarea intrerupta. Datele trialului nu se reseteaza.",
            "Обновите проверенную лицензию или восстановите прерванную активацию. Даты пробного периода не сбрасываются."),
        ["Account"] = ("Account", "Cont", "Аккаунт"),
        ["License"] = ("License", "Licență", "Лицензия"),
        ["AccountNotConnected"] = ("Not connected", "Neconectat", "Не подключено"),
        ["AccountBackendPending"] = ("Account connection is not available yet", "Conectarea contului nu este încă disponibilă", "Подключение аккаунта пока недоступно"),
        ["AccountSignIn"] = ("Sign in", "Conectare", "Войти"),
        ["ActivateLicense"] = ("Activate license", "Activează licența", "Активировать лицензию"),
        ["AccountWorking"] = ("Connecting…", "Se conectează…", "Подключение…"),
        ["AccountStateSignedOut"] = ("Signed out", "Neconectat", "Не подключено"),
        ["AccountStatePairing"] = ("Confirm in browser", "Confirmă în browser", "Подтвердите в браузере"),
        ["AccountStateConnected"] = ("Connected", "Conectat", "Подключено"),
        ["AccountStatePermanent"] = ("Permanent license", "Licență permanentă", "Постоянная лицензия"),
        ["AccountStateTrial"] = ("Trial license", "Licență de probă", "Пробная лицензия"),
        ["AccountConnect"] = ("Connect", "Conectare", "Подключить"),
        ["AccountKindTrial"] = ("Trial", "Trial", "Пробная"),
        ["AccountKindPermanent"] = ("Permanent", "Permanentă", "Постоянная"),
        ["AccountLicenseExpired"] = ("Expired", "Expirat", "Истёк"),
        ["AccountVerifyNeeded"] = ("Verification needed", "Necesită verificare", "Нужна проверка"),
        ["AccountOneDayLeft"] = ("1 day left", "1 zi rămasă", "Остался 1 день"),
        ["AccountDaysLeft"] = ("{0} days left", "{0} zile rămase", "Осталось дней: {0}"),
        ["AccountLessDayLeft"] = ("Less than 1 day left", "Mai puțin de 1 zi", "Меньше 1 дня"),
        ["AccountOfflineVerified"] = ("Offline proof verified", "Dovadă offline verificată", "Офлайн-подтверждение проверено"),
        ["AccountOfflineExpired"] = ("Offline proof expired · refresh", "Dovadă offline expirată · actualizează", "Офлайн-подтверждение истекло · обновите"),
        ["AccountProofUntil"] = ("Offline proof valid until {0}. This is separate from the trial end.", "Dovada offline este valabilă până la {0}. Aceasta nu este data expirării trialului.", "Офлайн-подтверждение действует до {0}. Это не дата окончания пробного периода."),
        ["AccountTrialDisclosure"] = ("Connecting starts the 14-day trial for eligible accounts.", "Conectarea pornește trialul de 14 zile pentru conturile eligibile.", "Подключение запускает 14-дневный пробный период для подходящих аккаунтов."),
        ["AccountStateExpired"] = ("Connection expired", "Conexiune expirată", "Подключение истекло"),
        ["AccountStateNetworkError"] = ("Connection unavailable", "Conexiune indisponibilă", "Подключение недоступно"),
        ["AccountStateRevoked"] = ("Access revoked", "Acces revocat", "Доступ отозван"),
        ["AccountStateRecoveryRequired"] = ("Check connection", "Verifică conexiunea", "Проверьте подключение"),
        ["AccountStateOwnerOnly"] = ("Owner pilot only", "Pilot doar pentru proprietar", "Пилот только для владельца"),
        ["AccountPilotScope"] = ("Owner pilot · permanent license", "Pilot proprietar · licență permanentă", "Пилот владельца · постоянная лицензия"),
        ["AccountPilotHint"] = ("Private owner pilot. Trial and public accounts are not enabled.", "Pilot privat pentru proprietar. Trialul și conturile publice nu sunt activate.", "Закрытый пилот владельца. Пробный доступ и общие аккаунты не включены."),
        ["AccountStateTrialOnly"] = ("Test account only", "Doar contul de test", "Только тестовый аккаунт"),
        ["AccountTrialPilotScope"] = ("Private trial pilot", "Pilot privat de trial", "Закрытый пробный пилот"),
        ["AccountTrialPilotHint"] = ("Approved test account only. Plugin restrictions remain off.", "Doar contul de test aprobat. Restricțiile pluginului rămân oprite.", "Только утверждённый тестовый аккаунт. Ограничения плагина выключены."),
        ["AccountTrialUpdateHint"] = (
            "Refresh the verified license or recover an interrupted activation. Trial dates are not reset.",
            "Actualizează licența verificată sau reia activarea întreruptă. Datele trialului nu se resetează.",
            "Обновить проверенную лицензию или продолжить прерванную активацию. Даты не сбрасываются."),
        ["AccountLocalHint"] = ("Stored verified status. Update license checks the server.", "Stare locală verificată. Actualizează licența pentru verificarea pe server.", "Сохранённое проверенное состояние. Обновите лицензию для проверки на сервере."),
        ["AccountPairCode"] = ("Connection code", "Cod de conectare", "Код подключения"),
        ["AccountPairHint"] = ("Enter this code in the browser and confirm this installation. Valid for up to 10 minutes.", "Introdu codul în browser și confirmă această instalare. Valabil până la 10 minute.", "Введите код в браузере и подтвердите эту установку. Срок действия до 10 минут."),
        ["AccountConnectHint"] = ("Open the clean TALNOZO connection page. No credential is included in the URL.", "Deschide pagina de conectare TALNOZO. URL-ul nu conține acreditări.", "Открыть страницу подключения TALNOZO. В URL нет учётных данных."),
        ["AccountUpdate"] = ("Update license", "Actualizează licența", "Обновить лицензию"),
        ["AccountUpdateHint"] = ("Verify the existing permanent license for this owner installation. Recovery performs a read-only check first.", "Verifică licența permanentă existentă pentru această instalare. Recuperarea începe doar cu o verificare în citire.", "Проверить существующую постоянную лицензию этой установки. Восстановление сначала выполняет только проверку."),
        ["AccountDisconnect"] = ("Disconnect", "Deconectare", "Отключить"),
        ["AccountDisconnectHint"] = ("Revoke only this TALNOZO installation. Other installations and browser login stay unchanged.", "Revocă doar această instalare TALNOZO. Celelalte instalări și autentificarea din browser rămân neschimbate.", "Отозвать только эту установку TALNOZO. Другие установки и вход в браузере не изменятся."),
        ["AccountDisconnectConfirm"] = ("Disconnect this installation?", "Deconectezi această instalare?", "Отключить эту установку?"),
        ["AccountRemoteUnconfirmed"] = ("Server confirmation pending. Keep this profile for review.", "Confirmare server neobținută. Păstrează profilul pentru verificare.", "Нет подтверждения сервера. Сохраните профиль для проверки."),
        ["AccountTryAgain"] = ("Could not verify. Try again explicitly.", "Verificarea nu a reușit. Reîncearcă explicit.", "Не удалось проверить. Повторите вручную."),
        ["AccountErrorDeviceLimit"] = ("Device limit reached. Review your installations on the site.", "Limita de dispozitive este atinsă. Verifică instalările pe site.", "Достигнут лимит устройств. Проверьте установки на сайте."),
        ["AccountErrorNetwork"] = ("Connection unavailable. Check the network before updating the license.", "Conexiune indisponibilă. Verifică rețeaua înainte de actualizarea licenței.", "Нет соединения. Проверьте сеть перед обновлением лицензии."),
        ["AccountErrorResponse"] = ("The license response could not be verified. Keep this profile for review.", "Răspunsul licenței nu a putut fi verificat. Păstrează profilul pentru verificare.", "Не удалось проверить ответ лицензии. Сохраните профиль для проверки."),
        ["AccountErrorBinding"] = ("The license response does not match this account or installation.", "Răspunsul licenței nu corespunde contului sau acestei instalări.", "Ответ лицензии не соответствует аккаунту или этой установке."),
        ["AccountErrorProofFormat"] = ("The license proof format is invalid. Contact support.", "Formatul dovezii de licență este invalid. Contactează suportul.", "Неверный формат подтверждения лицензии. Обратитесь в поддержку."),
        ["AccountErrorProofKey"] = ("The license signing key is not recognized. Contact support.", "Cheia de semnare a licenței nu este recunoscută. Contactează suportul.", "Ключ подписи лицензии не распознан. Обратитесь в поддержку."),
        ["AccountErrorSignature"] = ("The license signature could not be verified. Contact support.", "Semnătura licenței nu a putut fi verificată. Contactează suportul.", "Не удалось проверить подпись лицензии. Обратитесь в поддержку."),
        ["AccountErrorClaims"] = ("License details or validity dates do not match. Contact support.", "Datele licenței sau perioada de valabilitate nu corespund. Contactează suportul.", "Данные или сроки лицензии не совпадают. Обратитесь в поддержку."),
        ["AccountErrorAccount"] = ("This account does not match the approved account.", "Acest cont nu corespunde contului aprobat.", "Этот аккаунт не соответствует разрешённому аккаунту."),
        ["AccountErrorExpired"] = ("The session or license has expired. Check your account on the site.", "Sesiunea sau licența a expirat. Verifică-ți contul pe site.", "Сессия или лицензия истекла. Проверьте аккаунт на сайте."),
        ["AccountErrorRevoked"] = ("Access was revoked. Check your account on the site.", "Accesul a fost revocat. Verifică-ți contul pe site.", "Доступ отозван. Проверьте аккаунт на сайте."),
        ["AccountErrorLocalState"] = ("Local account state is unavailable. Keep this profile for review.", "Starea locală a contului nu este disponibilă. Păstrează profilul pentru verificare.", "Локальное состояние аккаунта недоступно. Сохраните профиль для проверки."),
        ["AccountErrorServer"] = ("The server is temporarily unavailable. Update the license later.", "Serverul este temporar indisponibil. Actualizează licența mai târziu.", "Сервер временно недоступен. Обновите лицензию позже."),
        ["AccountErrorRateLimit"] = ("Please wait before updating the license again.", "Așteaptă înainte de a actualiza din nou licența.", "Подождите перед повторным обновлением лицензии."),
        ["AccountErrorDenied"] = ("License verification was denied. Check your account on the site.", "Verificarea licenței a fost refuzată. Verifică-ți contul pe site.", "Проверка лицензии отклонена. Проверьте аккаунт на сайте."),
        ["TypeCount"] = ("{0} types", "{0} tipuri", "{0} типов"),
        ["DetailsSaveError"] = ("Could not save changes", "Modificările nu au fost salvate", "Не удалось сохранить изменения"),
        ["PaintMaterial"] = ("Paint · choose a material", "Paint · alege un material", "Покраска · выберите материал"),
        ["RemovePaint"] = ("Remove Paint", "Elimină vopseaua", "Удалить покраску"),
        ["PaintPrompt"] = ("Select faces to paint · Esc to finish", "Selectează suprafețele · Esc pentru încheiere", "Выберите грани · Esc для завершения"),
        ["RemovePaintPrompt"] = ("Select painted faces to clear · Esc to finish", "Selectează suprafețele vopsite · Esc pentru încheiere", "Выберите окрашенные грани · Esc для завершения"),
        ["PaintProjectOnly"] = ("Paint requires an editable project.", "Paint necesită un proiect editabil.", "Для покраски нужен редактируемый проект."),
        ["SelectMultiple"] = ("Select multiple", "Selectează mai multe", "Выбрать несколько"),
        ["SelectedCount"] = ("{0} selected", "{0} selectate", "Выбрано: {0}"),
        ["AddToCollection"] = ("Add to collection", "Adaugă în colecție", "Добавить в коллекцию"),
        ["Rename"] = ("Rename", "Redenumește", "Переименовать"),
        ["EnterName"] = ("Enter a name", "Introdu o denumire", "Введите название"),
        ["RemoveFromCollection"] = ("Remove from collection", "Elimină din colecție", "Убрать из коллекции"),
        ["ShowInFolder"] = ("Show in folder", "Arată în folder", "Показать в папке"),
        ["SelectType"] = ("Select type", "Alege tipul", "Выбрать тип"),
        ["SearchTypes"] = ("Search types", "Caută tipuri", "Поиск типов"),
        ["LoadFamily"] = ("Load family", "Încarcă familia", "Загрузить семейство"),
        ["CancelledType"] = ("Type selection cancelled.", "Selectarea tipului a fost anulată.", "Выбор типа отменён."),
        ["MaterialSelectLimit"] = ("Select this material in Material Browser:", "Selectează acest material în Material Browser:", "Выберите этот материал в браузере материалов:"),
        ["ExportLibrary"] = ("Export with families", "Export cu familii", "Экспорт с семействами"),
        ["ExportSettings"] = ("Export settings", "Export setări", "Экспорт настроек"),
        ["ImportLibrary"] = ("Import library", "Import bibliotecă", "Импорт библиотеки"),
        ["Transferring"] = ("Transferring library…", "Se transferă biblioteca…", "Перенос библиотеки…"),
        ["ExportComplete"] = ("Library exported", "Bibliotecă exportată", "Библиотека экспортирована"),
        ["ImportComplete"] = ("Imported: {0} families · {1} missing files", "Importate: {0} familii · {1} fișiere lipsă", "Импортировано: {0} семейств · отсутствуют файлы: {1}"),
        ["RelinkFolder"] = ("Locate existing families", "Localizează familiile existente", "Указать папку семейств"),
        ["RelinkHint"] = ("Optional: choose the new location for a settings-only import. Files are matched by content.", "Opțional: noua locație pentru un import doar cu setări. Fișierele sunt identificate după conținut.", "Необязательно: новое расположение для импорта настроек. Файлы сверяются по содержимому."),
        ["Duplicates"] = ("Duplicates", "Duplicate", "Дубликаты"),
        ["DuplicateCount"] = ("{0} duplicates. Choose an action for these families.", "{0} duplicate. Alege acțiunea pentru aceste familii.", "Дубликатов: {0}. Выберите действие для этих семейств."),
        ["KeepCopy"] = ("Keep as copy", "Păstrează ca copie", "Сохранить копию"),
        ["Replace"] = ("Replace", "Înlocuiește", "Заменить"),
        ["SaveClose"] = ("Save and close", "Salvează și închide", "Сохранить и закрыть"),
        ["SelectColor"] = ("Select color", "Alege culoarea", "Выбрать цвет"),
        ["Hue"] = ("Hue", "Nuanță", "Цветовой тон"),
        ["EditMaterialHint"] = ("Right-click to edit", "Click dreapta pentru editare", "Правая кнопка — редактировать"),
        ["TalnozoMaterialEditor"] = ("Material · TALNOZO", "Material · TALNOZO", "Материал · TALNOZO"),
        ["NativeMaterialMode"] = ("Revit: search and select material (experimental)", "Revit: caută și selectează materialul (experimental)", "Revit: найти и выбрать материал (экспериментально)"),
        ["TalnozoMaterialMode"] = ("TALNOZO: edit material properties", "TALNOZO: editează proprietățile materialului", "TALNOZO: свойства материала"),
        ["NativeMaterialOpening"] = ("Opening the selected material…", "Se deschide materialul ales…", "Открытие выбранного материала…"),
        ["NativeMaterialSelected"] = ("Selected in Material Browser:", "Selectat în Material Browser:", "Выбран в браузере материалов:"),
        ["NativeMaterialTextOnly"] = ("Name entered. Confirm the search manually:", "Nume completat. Confirmă căutarea manual:", "Имя введено. Подтвердите поиск вручную:"),
        ["NativeMaterialSearched"] = ("Search requested. Check the results:", "Căutare solicitată. Verifică rezultatele:", "Поиск запрошен. Проверьте результаты:"),
        ["NativeMaterialManual"] = ("Automatic selection unavailable. Search manually:", "Selecția automată nu este disponibilă. Caută manual:", "Автовыбор недоступен. Найдите вручную:"),
        ["MaterialChangedProject"] = ("The material is unavailable in the active project. Refresh Materials.", "Materialul nu este disponibil în proiectul activ. Actualizează Materiale.", "Материал недоступен в активном проекте. Обновите список."),
        ["MaterialConflict"] = ("This material changed after opening. Close and reopen the editor before saving.", "Materialul a fost modificat între timp. Închide și redeschide editorul înainte de salvare.", "Материал был изменён. Закройте и откройте редактор заново перед сохранением."),
        ["MaterialInvalid"] = ("Check the name, RGB values and numeric ranges.", "Verifică denumirea, valorile RGB și intervalele numerice.", "Проверьте название, значения RGB и числовые диапазоны."),
        ["MaterialSaveFailed"] = ("The changes were rolled back. Material was not saved.", "Modificările au fost anulate. Materialul nu a fost salvat.", "Изменения отменены. Материал не сохранён."),
        ["MaterialSaved"] = ("Material saved", "Material salvat", "Материал сохранён"),
        ["MaterialSaving"] = ("Saving…", "Se salvează…", "Сохранение…"),
        ["Graphics"] = ("Graphics", "Grafică", "Графика"),
        ["Identity"] = ("Identity", "Identitate", "Идентификация"),
        ["ColorRGB"] = ("Color · RGB", "Culoare · RGB", "Цвет · RGB"),
        ["PatternColorRGB"] = ("Pattern color · RGB", "Culoare pattern · RGB", "Цвет узора · RGB"),
        ["Transparency"] = ("Transparency · 0–100", "Transparență · 0–100", "Прозрачность · 0–100"),
        ["Shininess"] = ("Shininess · 0–128", "Luciu · 0–128", "Блеск · 0–128"),
        ["Smoothness"] = ("Smoothness · 0–100", "Netezime · 0–100", "Гладкость · 0–100"),
        ["UseAppearanceColor"] = ("Use appearance color", "Culoare din Appearance", "Цвет из визуализации"),
        ["UseAppearanceHint"] = ("When enabled, Revit uses Appearance for shaded colors. Turn off to use the RGB color. Appearance assets are edited in Revit.", "Când este activ, Revit folosește culoarea Appearance. Dezactivează pentru culoarea RGB. Asseturile Appearance se editează în Revit.", "Revit использует цвет Appearance. Отключите для цвета RGB. Ресурсы Appearance редактируются в Revit."),
        ["ForegroundPattern"] = ("Surface · foreground", "Suprafață · prim-plan", "Поверхность · передний план"),
        ["BackgroundPattern"] = ("Surface · background", "Suprafață · fundal", "Поверхность · фон"),
        ["Description"] = ("Description", "Descriere", "Описание"),
        ["Comments"] = ("Comments", "Comentarii", "Комментарии"),
        ["Manufacturer"] = ("Manufacturer", "Producător", "Изготовитель"),
        ["Model"] = ("Model", "Model", "Модель"),
        ["URL"] = ("URL", "URL", "URL"),
        ["Keynote"] = ("Keynote", "Notă cheie", "Ключевая пометка"),
        ["Library"] = ("Library", "Bibliotecă", "Библиотека"),
        ["Collections"] = ("Collections", "Colecții", "Коллекции"),
        ["Materials"] = ("Materials", "Materiale", "Материалы"),
        ["Favorites"] = ("Favorites", "Favorite", "Избранное"),
        ["Recent"] = ("Recent", "Recente", "Недавние"),
        ["Sources"] = ("Sources", "Surse", "Источники"),
        ["Settings"] = ("Settings", "Setări", "Настройки"),
        ["Families"] = ("Families", "Familii", "Семейства"),
        ["Search"] = ("Search", "Caută", "Поиск"),
        ["SearchHint"] = ("Search titles, collections, categories, rooms and tags", "Caută după titluri, colecții, categorii, încăperi și etichete", "Поиск по названию, коллекции, категории, помещению и тегам"),
        ["AllCategories"] = ("All categories", "Toate categoriile", "Все категории"),
        ["AllRooms"] = ("All rooms", "Toate încăperile", "Все помещения"),
        ["AllTags"] = ("All tags", "Toate etichetele", "Все теги"),
        ["Filters"] = ("Filters", "Filtre", "Фильтры"),
        ["ResetFilters"] = ("Reset filters", "Resetează filtrele", "Сбросить фильтры"),
        ["Grid"] = ("Grid", "Grilă", "Сетка"),
        ["List"] = ("List", "Listă", "Список"),
        ["CardSize"] = ("Card size", "Mărime carduri", "Размер карточек"),
        ["CardSizeSmall"] = ("Small", "Mic", "Маленький"),
        ["CardSizeMedium"] = ("Medium", "Mediu", "Средний"),
        ["CardSizeLarge"] = ("Large", "Mare", "Большой"),
        ["CardSizeExtraLarge"] = ("Extra large", "Foarte mare", "Очень большой"),
        ["Refresh"] = ("Refresh library", "Actualizează biblioteca", "Обновить библиотеку"),
        ["Back"] = ("Back", "Înapoi", "Назад"),
        ["Results"] = ("{0} results", "{0} rezultate", "Результатов: {0}"),
        ["Page"] = ("Page {0} of {1}", "Pagina {0} din {1}", "Страница {0} из {1}"),
        ["Previous"] = ("Previous page", "Pagina precedentă", "Предыдущая страница"),
        ["Next"] = ("Next page", "Pagina următoare", "Следующая страница"),
        ["EmptyLibrary"] = ("Your library starts here", "Biblioteca ta începe aici", "Здесь начинается ваша библиотека"),
        ["AddFolderHint"] = ("Add a folder or drop RFA files here", "Adaugă un folder sau trage fișiere RFA aici", "Добавьте папку или перетащите файлы RFA сюда"),
        ["NoResults"] = ("No matches", "Niciun rezultat", "Ничего не найдено"),
        ["NoResultsHint"] = ("Try another search or reset the filters", "Schimbă căutarea sau resetează filtrele", "Измените запрос или сбросьте фильтры"),
        ["EmptyFavorites"] = ("Keep your favorites close", "Păstrează favoritele la îndemână", "Любимое всегда под рукой"),
        ["FavoritesHint"] = ("Use the heart on any card to save it here", "Apasă inima de pe un card pentru a-l salva aici", "Нажмите на сердце на карточке, чтобы сохранить её здесь"),
        ["EmptyRecent"] = ("Ready for your next project", "Pregătit pentru următorul proiect", "Всё для следующего проекта"),
        ["RecentHint"] = ("Families you load will appear here", "Familiile încărcate vor apărea aici", "Загруженные семейства появятся здесь"),
        ["AddFolder"] = ("Add folder", "Adaugă folder", "Добавить папку"),
        ["AddFiles"] = ("Add families", "Adaugă familii", "Добавить семейства"),
        ["FolderPicker"] = ("Choose family folders", "Alege folderele de familii", "Выберите папки с семействами"),
        ["FilePicker"] = ("Choose Revit families", "Alege familiile Revit", "Выберите семейства Revit"),
        ["DropHint"] = ("Drop folders or RFA files. Originals keep their saved Revit version.", "Trage foldere sau fișiere RFA. Originalele își păstrează versiunea Revit.", "Перетащите папки или файлы RFA. Версия исходных файлов сохранится."),
        ["Subfolders"] = ("Include subfolders", "Include subfoldere", "Включать вложенные папки"),
        ["RemoveSource"] = ("Remove from catalog", "Elimină din catalog", "Убрать из каталога"),
        ["SourceExists"] = ("This source is already in your library.", "Sursa este deja în bibliotecă.", "Этот источник уже в библиотеке."),
        ["SourceRemoved"] = ("Source removed. Original files are kept.", "Sursă eliminată. Fișierele originale sunt păstrate.", "Источник удалён. Исходные файлы сохранены."),
        ["NewCollection"] = ("New collection", "Colecție nouă", "Новая коллекция"),
        ["CollectionExists"] = ("This collection already exists.", "Colecția există deja.", "Такая коллекция уже существует."),
        ["EmptyCollections"] = ("Make room for your ideas", "Fă loc ideilor tale", "Место для ваших идей"),
        ["CollectionsHint"] = ("Create a collection, then add families from card details", "Creează o colecție și adaugă familii din detaliile cardului", "Создайте коллекцию и добавьте семейства в свойствах карточки"),
        ["CollectionCount"] = ("{0} families", "{0} familii", "Семейств: {0}"),
        ["Language"] = ("Language", "Limbă", "Язык"),
        ["Appearance"] = ("Appearance", "Aspect", "Оформление"),
        ["Light"] = ("Light", "Luminoasă", "Светлая"),
        ["Dark"] = ("Dark", "Întunecată", "Тёмная"),
        ["Zoom"] = ("Interface zoom", "Zoom interfață", "Масштаб интерфейса"),
        ["ZoomHint"] = ("Scale the entire interface. Ctrl + mouse wheel also works.", "Redimensionează întreaga interfață. Poți folosi și Ctrl + rotița mouse-ului.", "Масштаб всего интерфейса. Также работает Ctrl + колесо мыши."),
        ["ResetZoom"] = ("Reset to 100%", "Resetează la 100%", "Сбросить до 100%"),
        ["Motion"] = ("Animations", "Animații", "Анимации"),
        ["MotionHint"] = ("Subtle hover and theme transitions. Paused during family loading.", "Tranziții discrete la hover și schimbarea temei. Oprite la încărcarea familiilor.", "Плавные переходы и наведение. При загрузке семейств анимации приостанавливаются."),
        ["LibraryOptions"] = ("Library", "Bibliotecă", "Библиотека"),
        ["ColorTools"] = ("Color tools", "Instrumente de culoare", "Инструменты цвета"),
        ["ColorPicker"] = ("Screen eyedropper", "Pipetă de pe ecran", "Экранная пипетка"),
        ["ColorPickerHint"] = ("Show an eyedropper beside supported Revit Color dialogs. Pick a visible color from any screen; Esc cancels.", "Afișează o pipetă lângă dialogurile Color compatibile din Revit. Preia o culoare vizibilă de pe orice ecran; Esc anulează.", "Показывает пипетку рядом с поддерживаемыми окнами цвета Revit. Выберите видимый цвет на любом экране; Esc — отмена."),
        ["PickColor"] = ("Pick color", "Preia culoarea", "Выбрать цвет"),
        ["HexColor"] = ("HEX color", "Culoare HEX", "Цвет HEX"),
        ["HexColorHint"] = ("Enter #RRGGBB · Enter to apply", "Introdu #RRGGBB · Enter pentru aplicare", "Введите #RRGGBB · Enter — применить"),
        ["ColorValue"] = ("RGB color", "Culoare RGB", "Цвет RGB"),
        ["ColorValueHint"] = ("R G B or #HEX · Enter to apply", "R G B sau #HEX · Enter pentru aplicare", "R G B или #HEX · Enter — применить"),
        ["SwatchSize"] = ("Swatch size", "Dimensiunea mostrelor", "Размер образцов"),
        ["ApplyColor"] = ("Apply color", "Aplică culoarea", "Применить цвет"),
        ["RecentColors"] = ("Recent colors", "Culori recente", "Недавние цвета"),
        ["FavoriteColors"] = ("Favorite colors", "Culori favorite", "Избранные цвета"),
        ["SaveColor"] = ("Save current color to favorites", "Salvează culoarea curentă la favorite", "Сохранить текущий цвет в избранное"),
        ["RemoveColor"] = ("Remove from favorites", "Elimină din favorite", "Удалить из избранного"),
        ["GroupColors"] = ("Group by color", "Grupează după culoare", "Группировать по цвету"),
        ["ColorsGrouped"] = ("Grouped by color · Dark to light", "Grupate după culoare · Închis → deschis", "По цветам · От тёмного к светлому"),
        ["ArrangeColors"] = ("Drag within a group · Right-click to remove", "Trage în interiorul grupei · Click dreapta pentru eliminare", "Перетаскивайте внутри группы · Правая кнопка — удалить"),
        ["PickColorHelp"] = ("Click to pick · Esc / right-click to cancel", "Click pentru preluare · Esc / click dreapta anulează", "Щелчок — выбрать · Esc / правая кнопка — отмена"),
        ["PickColorFailed"] = ("The color could not be entered. Check the RGB values and try again or enter them manually.", "Culoarea nu a putut fi introdusă. Verifică valorile RGB și reîncearcă sau introdu-le manual.", "Не удалось ввести цвет. Проверьте значения RGB и повторите попытку или введите их вручную."),
        ["AutoPreview"] = ("Saved family previews", "Preview-uri salvate", "Сохранённые превью семейств"),
        ["TransparentPreviews"] = ("Transparent previews", "Preview-uri transparente", "Прозрачные превью"),
        ["TransparentHint"] = ("Remove the outer white background of saved previews. Custom images keep their original colors and transparency.", "Elimină fundalul alb exterior al preview-urilor salvate. Imaginile proprii își păstrează culorile și transparența.", "Удаляет внешний белый фон сохранённых превью. Собственные изображения сохраняют цвета и прозрачность."),
        ["PreviewHint"] = ("Read the preview saved inside each RFA, without opening or upgrading the family.", "Citește imaginea salvată în RFA, fără deschiderea sau conversia familiei.", "Чтение превью из RFA без открытия и обновления семейства."),
        ["BackupFiles"] = ("Include backup files", "Include copii de siguranță", "Включать резервные копии"),
        ["BackupHint"] = ("Include numbered backup files such as .0001.rfa", "Include fișiere precum .0001.rfa", "Включать файлы вида .0001.rfa"),
        ["RefreshPreviews"] = ("Refresh previews", "Actualizează preview-urile", "Обновить превью"),
        ["LocalData"] = ("Local data", "Date locale", "Локальные данные"),
        ["OpenData"] = ("Open talnozo folder", "Deschide folderul talnozo", "Открыть папку talnozo"),
        ["LocalHint"] = ("Your catalog, favorites, collections and settings stay on this computer.", "Catalogul, favoritele, colecțiile și setările sunt păstrate pe acest calculator.", "Каталог, избранное, коллекции и настройки хранятся на этом компьютере."),
        ["Details"] = ("Details", "Detalii", "Свойства"),
        ["FavoriteHint"] = ("Save to favorites", "Salvează la favorite", "В избранное"),
        ["Type"] = ("Family type", "Tipul familiei", "Типоразмер семейства"),
        ["Ready"] = ("Ready to place", "Pregătită pentru plasare", "Готово к размещению"),
        ["UnknownVersion"] = ("Unknown version", "Versiune necunoscută", "Версия неизвестна"),
        ["LoadingFamily"] = ("Loading family…", "Se încarcă familia…", "Загрузка семейства…"),
        ["ReadingPreview"] = ("Reading preview…", "Citesc preview-ul…", "Чтение превью…"),
        ["Scanning"] = ("Reading your library…", "Citesc biblioteca…", "Чтение библиотеки…"),
        ["LibraryUpdated"] = ("Library updated · {0} families", "Bibliotecă actualizată · {0} familii", "Библиотека обновлена · {0} семейств"),
        ["PreviewProgress"] = ("Reading preview {0}/{1}", "Citesc preview-ul {0}/{1}", "Чтение превью {0}/{1}"),
        ["PreviewsUpdated"] = ("Previews updated", "Preview-uri actualizate", "Превью обновлены"),
        ["Stopped"] = ("Preview reading stopped", "Citirea preview-urilor a fost oprită", "Чтение превью остановлено"),
        ["Stopping"] = ("Stopping after this file…", "Oprire după fișierul curent…", "Остановка после текущего файла…"),
        ["Stop"] = ("Stop", "Oprește", "Остановить"),
        ["Loaded"] = ("Family loaded. Click in the model to place it; Esc to cancel.", "Familie încărcată. Click în model pentru plasare; Esc pentru anulare.", "Семейство загружено. Щёлкните в модели для размещения; Esc — отмена."),
        ["Reused"] = ("Project family ready to place", "Familia din proiect este pregătită pentru plasare", "Семейство проекта готово к размещению"),
        ["Name"] = ("Name", "Denumire", "Название"),
        ["Category"] = ("Category", "Categorie", "Категория"),
        ["Rooms"] = ("Rooms", "Încăperi", "Помещения"),
        ["Tags"] = ("Tags", "Etichete", "Теги"),
        ["CommaHint"] = ("Separate values with commas", "Separă valorile prin virgulă", "Разделяйте значения запятыми"),
        ["CustomCategoryHint"] = ("Leave empty to use the Revit or suggested category", "Lasă gol pentru categoria Revit sau cea sugerată", "Оставьте пустым для категории Revit или предложенной категории"),
        ["ChangeImage"] = ("Choose image", "Alege imagine", "Выбрать изображение"),
        ["UseSavedPreview"] = ("Use family preview", "Folosește preview-ul familiei", "Использовать превью семейства"),
        ["Save"] = ("Save", "Salvează", "Сохранить"),
        ["Cancel"] = ("Cancel", "Anulează", "Отмена"),
        ["Batch"] = ("Edit multiple families", "Editează mai multe familii", "Изменить несколько семейств"),
        ["AccountEntryTitle"] = ("TALNOZO account", "Cont TALNOZO", "Аккаунт TALNOZO"),
        ["TrialEnded"] = ("Trial ended", "Perioada de probă s-a încheiat", "Пробный период завершён"),
        ["BuyNow"] = ("Buy now", "Cumpără acum", "Купить"),
        ["ActivatePurchasedCode"] = ("Already purchased? Activate code", "Ai cumpărat deja? Activează codul", "Уже купили? Активировать код"),
        ["CheckLicense"] = ("Check license", "Verifică licența", "Проверить лицензию"),
        ["SwitchAccount"] = ("Switch account", "Schimbă contul", "Сменить аккаунт"),
        ["ConfirmAccountSwitch"] = ("Confirm account switch", "Confirmă schimbarea contului", "Подтвердить смену аккаунта"),
        ["ConnectionRequest"] = ("Connection request", "Cerere de conectare", "Запрос подключения"),
        ["AccountEntryChecking"] = ("Checking license…", "Verific licența…", "Проверка лицензии…"),
        ["AccountEntryBrowser"] = ("Confirm in your browser", "Confirmă în browser", "Подтвердите в браузере"),
        ["AccountEntryExternal"] = ("Continue in your browser", "Continuă în browser", "Продолжите в браузере"),
        ["AccountEntryUnavailable"] = ("Connection setup is not available yet", "Conectarea nu este încă disponibilă", "Подключение пока недоступно"),
        ["BatchHint"] = ("Select with Ctrl or Shift. New rooms and tags are added to existing values.", "Selectează cu Ctrl sau Shift. Încăperile și etichetele se adaugă celor existente.", "Выбор с Ctrl или Shift. Помещения и теги добавляются к существующим."),
        ["SelectFamily"] = ("Select at least one family.", "Selectează cel puțin o familie.", "Выберите хотя бы одно семейство."),
        ["ImageError"] = ("This image could not be read.", "Imaginea nu poate fi citită.", "Не удалось прочитать изображение."),
        ["ProjectMaterials"] = ("Project materials", "Materialele proiectului", "Материалы проекта"),
        ["MaterialHint"] = ("Active project materials · Material Browser or Paint · right-click to edit", "Materialele proiectului activ · Material Browser sau Paint · click dreapta pentru editare", "Материалы активного проекта · Диспетчер материалов или покраска · правая кнопка для редактирования"),
        ["ReadMaterials"] = ("Read project materials", "Citește materialele proiectului", "Прочитать материалы проекта"),
        ["MaterialEditor"] = ("Open Material Browser", "Deschide browserul de materiale", "Открыть Диспетчер материалов"),
        ["ReadingMaterials"] = ("Reading project materials…", "Citesc materialele proiectului…", "Чтение материалов проекта…"),
        ["EmptyMaterials"] = ("Explore your project materials", "Explorează materialele proiectului", "Материалы вашего проекта"),
        ["MaterialColorHint"] = ("Shading color · transparency {0}%. Open Revit for the full appearance asset.", "Culoare de afișare · transparență {0}%. Deschide Revit pentru aspectul complet.", "Цвет тонирования · прозрачность {0}%. Полный ресурс внешнего вида — в Revit."),
        ["OpenProject"] = ("Open a Revit project first.", "Deschide mai întâi un proiect Revit.", "Сначала откройте проект Revit."),
        ["FamilyProjectOnly"] = ("Open a project to place a family.", "Deschide un proiect pentru a plasa familia.", "Откройте проект для размещения семейства."),
        ["ReadOnly"] = ("The project is read-only.", "Proiectul este doar pentru citire.", "Проект доступен только для чтения."),
        ["MissingFamily"] = ("Family file unavailable. Check its folder or OneDrive sync.", "Familia nu este disponibilă. Verifică folderul sau sincronizarea OneDrive.", "Файл семейства недоступен. Проверьте папку или синхронизацию OneDrive."),
        ["NewerFamily"] = ("This family requires Revit {0}; current version is {1}.", "Familia necesită Revit {0}; versiunea curentă este {1}.", "Для семейства нужен Revit {0}; текущая версия — {1}."),
        ["LoadError"] = ("The family could not be loaded. Check for name conflicts in the project.", "Familia nu a putut fi încărcată. Verifică eventualele conflicte de nume în proiect.", "Не удалось загрузить семейство. Проверьте конфликты имён в проекте."),
        ["NoTypes"] = ("This family has no types available for placement.", "Familia nu conține tipuri disponibile pentru plasare.", "В семействе нет типоразмеров для размещения."),
        ["MissingType"] = ("This type is missing from the project family. Choose an available type.", "Tipul lipsește din familia proiectului. Alege un tip disponibil.", "В семействе проекта нет этого типоразмера. Выберите доступный."),
        ["NoPreview"] = ("No saved preview. Choose an image in Details.", "Nu există preview salvat. Alege o imagine din Detalii.", "Сохранённого превью нет. Выберите изображение в свойствах."),
        ["MaterialEditorUnavailable"] = ("The Material Browser is not available in the current Revit context.", "Browserul de materiale nu este disponibil în contextul Revit curent.", "Диспетчер материалов недоступен в текущем контексте Revit.")
    };
}
