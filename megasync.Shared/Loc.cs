using System.Collections.Generic;

namespace megasync.Shared;

// The user-visible texts of MainWindow, one table a language. {0} is a file name, an id or a version; {1} a percent.
public sealed class Loc
{
    /// <summary>
    /// Every table must hold the same keys, because LocTests checks each key MainWindow reads in
    /// all seven languages. The caller fixes what {0} and {1} stand for, but a text may place them
    /// anywhere, as tr does with "%{1}".
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["en"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Send files between your paired devices.",
            ["CopiedFeedback"] = "Copied!",
            ["PairButton"] = "Pair",
            ["CancelConnectingButton"] = "Cancel",
            ["PairAlreadyPairedMessage"] = "This device is already paired.",
            ["RelayUnavailableMessage"] = "Not connected to the relay server. Please try again in a moment.",
            ["TargetOfflineMessage"] = "Device {0} is not online.",
            ["PairRequestRejectedMessage"] = "Device {0} did not accept the pairing request.",
            ["RelayConnectedStatus"] = "Connected",
            ["RelayDisconnectedStatus"] = "Not connected",
            ["RenameDeviceTooltip"] = "Rename",
            ["OpenFileLink"] = "Show file",
            ["SendFileButton"] = "Send file",
            ["RemoveDeviceButton"] = "Remove device",
            ["AutoAcceptCheckbox"] = "Accept files from this device automatically",
            ["FileTransferSendingTemplate"] = "Sending {0}… {1}%",
            ["FileTransferReceivingTemplate"] = "Receiving {0}… {1}%",
            ["FileTransferSentTemplate"] = "Sent {0}",
            ["FileTransferReceivedTemplate"] = "Received {0}",
            ["FileTransferFailedTemplate"] = "Transfer failed: {0}",
            ["UpdateAvailableTemplate"] = "Version {0} is available.",
            ["UpToDateMessage"] = "You have the latest version ({0}).",
            ["UpdateNowButton"] = "Update now",
            ["UpdateDownloadingButton"] = "Downloading…",
            ["UpdateFailedMessage"] = "The update could not be downloaded.",
            ["TrayOpenMenuItem"] = "Open",
            ["TrayExitMenuItem"] = "Exit"
        },
        ["tr"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Eşleştirilmiş cihazlarınız arasında dosya gönderin.",
            ["CopiedFeedback"] = "Kopyalandı!",
            ["PairButton"] = "Eşleştir",
            ["CancelConnectingButton"] = "İptal",
            ["PairAlreadyPairedMessage"] = "Bu cihaz zaten eşleştirilmiş.",
            ["RelayUnavailableMessage"] = "Aktarma sunucusuna bağlı değil. Lütfen biraz sonra tekrar deneyin.",
            ["TargetOfflineMessage"] = "{0} cihazı çevrimiçi değil.",
            ["PairRequestRejectedMessage"] = "{0} cihazı eşleştirme isteğini kabul etmedi.",
            ["RelayConnectedStatus"] = "Bağlı",
            ["RelayDisconnectedStatus"] = "Bağlı değil",
            ["RenameDeviceTooltip"] = "Yeniden adlandır",
            ["OpenFileLink"] = "Dosyayı göster",
            ["SendFileButton"] = "Dosya gönder",
            ["RemoveDeviceButton"] = "Cihazı kaldır",
            ["AutoAcceptCheckbox"] = "Bu cihazdan gelen dosyaları otomatik kabul et",
            ["FileTransferSendingTemplate"] = "{0} gönderiliyor… %{1}",
            ["FileTransferReceivingTemplate"] = "{0} alınıyor… %{1}",
            ["FileTransferSentTemplate"] = "{0} gönderildi",
            ["FileTransferReceivedTemplate"] = "{0} alındı",
            ["FileTransferFailedTemplate"] = "Aktarım başarısız: {0}",
            ["UpdateAvailableTemplate"] = "{0} sürümü mevcut.",
            ["UpToDateMessage"] = "En son sürümü kullanıyorsunuz ({0}).",
            ["UpdateNowButton"] = "Şimdi güncelle",
            ["UpdateDownloadingButton"] = "İndiriliyor…",
            ["UpdateFailedMessage"] = "Güncelleme indirilemedi.",
            ["TrayOpenMenuItem"] = "Aç",
            ["TrayExitMenuItem"] = "Çıkış"
        },
        ["de"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Dateien zwischen Ihren gekoppelten Geräten senden.",
            ["CopiedFeedback"] = "Kopiert!",
            ["PairButton"] = "Koppeln",
            ["CancelConnectingButton"] = "Abbrechen",
            ["PairAlreadyPairedMessage"] = "Dieses Gerät ist bereits gekoppelt.",
            ["RelayUnavailableMessage"] = "Keine Verbindung zum Relay-Server. Bitte versuchen Sie es gleich noch einmal.",
            ["TargetOfflineMessage"] = "Gerät {0} ist nicht online.",
            ["PairRequestRejectedMessage"] = "Gerät {0} hat die Kopplungsanfrage nicht angenommen.",
            ["RelayConnectedStatus"] = "Verbunden",
            ["RelayDisconnectedStatus"] = "Nicht verbunden",
            ["RenameDeviceTooltip"] = "Umbenennen",
            ["OpenFileLink"] = "Datei anzeigen",
            ["SendFileButton"] = "Datei senden",
            ["RemoveDeviceButton"] = "Gerät entfernen",
            ["AutoAcceptCheckbox"] = "Dateien von diesem Gerät automatisch annehmen",
            ["FileTransferSendingTemplate"] = "{0} wird gesendet… {1} %",
            ["FileTransferReceivingTemplate"] = "{0} wird empfangen… {1} %",
            ["FileTransferSentTemplate"] = "{0} gesendet",
            ["FileTransferReceivedTemplate"] = "{0} empfangen",
            ["FileTransferFailedTemplate"] = "Übertragung fehlgeschlagen: {0}",
            ["UpdateAvailableTemplate"] = "Version {0} ist verfügbar.",
            ["UpToDateMessage"] = "Sie haben die neueste Version ({0}).",
            ["UpdateNowButton"] = "Jetzt aktualisieren",
            ["UpdateDownloadingButton"] = "Wird heruntergeladen…",
            ["UpdateFailedMessage"] = "Das Update konnte nicht heruntergeladen werden.",
            ["TrayOpenMenuItem"] = "Öffnen",
            ["TrayExitMenuItem"] = "Beenden"
        },
        ["fr"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Envoyez des fichiers entre vos appareils associés.",
            ["CopiedFeedback"] = "Copié !",
            ["PairButton"] = "Associer",
            ["CancelConnectingButton"] = "Annuler",
            ["PairAlreadyPairedMessage"] = "Cet appareil est déjà associé.",
            ["RelayUnavailableMessage"] = "Pas de connexion au serveur relais. Réessayez dans un instant.",
            ["TargetOfflineMessage"] = "L'appareil {0} n'est pas en ligne.",
            ["PairRequestRejectedMessage"] = "L'appareil {0} n'a pas accepté la demande d'association.",
            ["RelayConnectedStatus"] = "Connecté",
            ["RelayDisconnectedStatus"] = "Non connecté",
            ["RenameDeviceTooltip"] = "Renommer",
            ["OpenFileLink"] = "Afficher le fichier",
            ["SendFileButton"] = "Envoyer un fichier",
            ["RemoveDeviceButton"] = "Retirer l'appareil",
            ["AutoAcceptCheckbox"] = "Accepter automatiquement les fichiers de cet appareil",
            ["FileTransferSendingTemplate"] = "Envoi de {0}… {1} %",
            ["FileTransferReceivingTemplate"] = "Réception de {0}… {1} %",
            ["FileTransferSentTemplate"] = "{0} envoyé",
            ["FileTransferReceivedTemplate"] = "{0} reçu",
            ["FileTransferFailedTemplate"] = "Échec du transfert : {0}",
            ["UpdateAvailableTemplate"] = "La version {0} est disponible.",
            ["UpToDateMessage"] = "Vous avez la dernière version ({0}).",
            ["UpdateNowButton"] = "Mettre à jour",
            ["UpdateDownloadingButton"] = "Téléchargement…",
            ["UpdateFailedMessage"] = "La mise à jour n'a pas pu être téléchargée.",
            ["TrayOpenMenuItem"] = "Ouvrir",
            ["TrayExitMenuItem"] = "Quitter"
        },
        ["es"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Envía archivos entre tus dispositivos emparejados.",
            ["CopiedFeedback"] = "¡Copiado!",
            ["PairButton"] = "Emparejar",
            ["CancelConnectingButton"] = "Cancelar",
            ["PairAlreadyPairedMessage"] = "Este dispositivo ya está emparejado.",
            ["RelayUnavailableMessage"] = "Sin conexión con el servidor de retransmisión. Inténtalo de nuevo en un momento.",
            ["TargetOfflineMessage"] = "El dispositivo {0} no está en línea.",
            ["PairRequestRejectedMessage"] = "El dispositivo {0} no aceptó la solicitud de emparejamiento.",
            ["RelayConnectedStatus"] = "Conectado",
            ["RelayDisconnectedStatus"] = "Sin conexión",
            ["RenameDeviceTooltip"] = "Cambiar nombre",
            ["OpenFileLink"] = "Mostrar archivo",
            ["SendFileButton"] = "Enviar archivo",
            ["RemoveDeviceButton"] = "Quitar dispositivo",
            ["AutoAcceptCheckbox"] = "Aceptar automáticamente los archivos de este dispositivo",
            ["FileTransferSendingTemplate"] = "Enviando {0}… {1} %",
            ["FileTransferReceivingTemplate"] = "Recibiendo {0}… {1} %",
            ["FileTransferSentTemplate"] = "{0} enviado",
            ["FileTransferReceivedTemplate"] = "{0} recibido",
            ["FileTransferFailedTemplate"] = "Error en la transferencia: {0}",
            ["UpdateAvailableTemplate"] = "La versión {0} está disponible.",
            ["UpToDateMessage"] = "Tienes la última versión ({0}).",
            ["UpdateNowButton"] = "Actualizar ahora",
            ["UpdateDownloadingButton"] = "Descargando…",
            ["UpdateFailedMessage"] = "No se pudo descargar la actualización.",
            ["TrayOpenMenuItem"] = "Abrir",
            ["TrayExitMenuItem"] = "Salir"
        },
        ["ru"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "Отправляйте файлы между сопряжёнными устройствами.",
            ["CopiedFeedback"] = "Скопировано!",
            ["PairButton"] = "Связать",
            ["CancelConnectingButton"] = "Отмена",
            ["PairAlreadyPairedMessage"] = "Это устройство уже связано.",
            ["RelayUnavailableMessage"] = "Нет связи с сервером-ретранслятором. Повторите попытку чуть позже.",
            ["TargetOfflineMessage"] = "Устройство {0} не в сети.",
            ["PairRequestRejectedMessage"] = "Устройство {0} не приняло запрос на связывание.",
            ["RelayConnectedStatus"] = "Подключено",
            ["RelayDisconnectedStatus"] = "Нет подключения",
            ["RenameDeviceTooltip"] = "Переименовать",
            ["OpenFileLink"] = "Показать файл",
            ["SendFileButton"] = "Отправить файл",
            ["RemoveDeviceButton"] = "Удалить устройство",
            ["AutoAcceptCheckbox"] = "Автоматически принимать файлы с этого устройства",
            ["FileTransferSendingTemplate"] = "Отправка {0}… {1}%",
            ["FileTransferReceivingTemplate"] = "Получение {0}… {1}%",
            ["FileTransferSentTemplate"] = "{0} отправлен",
            ["FileTransferReceivedTemplate"] = "{0} получен",
            ["FileTransferFailedTemplate"] = "Ошибка передачи: {0}",
            ["UpdateAvailableTemplate"] = "Доступна версия {0}.",
            ["UpToDateMessage"] = "У вас последняя версия ({0}).",
            ["UpdateNowButton"] = "Обновить",
            ["UpdateDownloadingButton"] = "Загрузка…",
            ["UpdateFailedMessage"] = "Не удалось загрузить обновление.",
            ["TrayOpenMenuItem"] = "Открыть",
            ["TrayExitMenuItem"] = "Выход"
        },
        ["ar"] = new()
        {
            ["AppTitle"] = "MegaSync",
            ["FooterText"] = "أرسل الملفات بين أجهزتك المقترنة.",
            ["CopiedFeedback"] = "تم النسخ!",
            ["PairButton"] = "إقران",
            ["CancelConnectingButton"] = "إلغاء",
            ["PairAlreadyPairedMessage"] = "هذا الجهاز مقترن بالفعل.",
            ["RelayUnavailableMessage"] = "لا يوجد اتصال بخادم الترحيل. يرجى المحاولة بعد قليل.",
            ["TargetOfflineMessage"] = "الجهاز {0} غير متصل.",
            ["PairRequestRejectedMessage"] = "لم يقبل الجهاز {0} طلب الإقران.",
            ["RelayConnectedStatus"] = "متصل",
            ["RelayDisconnectedStatus"] = "غير متصل",
            ["RenameDeviceTooltip"] = "إعادة التسمية",
            ["OpenFileLink"] = "إظهار الملف",
            ["SendFileButton"] = "إرسال ملف",
            ["RemoveDeviceButton"] = "إزالة الجهاز",
            ["AutoAcceptCheckbox"] = "قبول الملفات من هذا الجهاز تلقائيًا",
            ["FileTransferSendingTemplate"] = "جارٍ إرسال {0}… {1}%",
            ["FileTransferReceivingTemplate"] = "جارٍ استلام {0}… {1}%",
            ["FileTransferSentTemplate"] = "تم إرسال {0}",
            ["FileTransferReceivedTemplate"] = "تم استلام {0}",
            ["FileTransferFailedTemplate"] = "فشل النقل: {0}",
            ["UpdateAvailableTemplate"] = "الإصدار {0} متاح.",
            ["UpToDateMessage"] = "لديك أحدث إصدار ({0}).",
            ["UpdateNowButton"] = "التحديث الآن",
            ["UpdateDownloadingButton"] = "جارٍ التنزيل…",
            ["UpdateFailedMessage"] = "تعذّر تنزيل التحديث.",
            ["TrayOpenMenuItem"] = "فتح",
            ["TrayExitMenuItem"] = "خروج"
        }
    };

    /// <summary>
    /// One shared instance, so SetLanguage changes the texts for every reader at once, tests
    /// included.
    /// </summary>
    public static Loc Instance { get; } = new();

    /// <summary>
    /// Starts on English, so the indexer works before SetLanguage is ever called.
    /// </summary>
    private Dictionary<string, string> _current = Tables["en"];

    public string CurrentLanguageCode { get; private set; } = "en";

    /// <summary>
    /// Looks in the current language, then in English, then gives the key itself, so a missing text
    /// shows its key and never throws. For example, this["NoSuchKey"] gives "NoSuchKey".
    /// </summary>
    public string this[string key] =>
        _current.TryGetValue(key, out var text) || Tables["en"].TryGetValue(key, out text) ? text : key;

    // en, tr, de, fr, es, ru or ar; any other code gives English.
    public void SetLanguage(string code)
    {
        // Codes are matched case-sensitively, so "TR" gives English just as null or "xx" do.
        CurrentLanguageCode = code != null && Tables.ContainsKey(code) ? code : "en";
        // CurrentLanguageCode is always a key of Tables here, so this lookup cannot throw.
        _current = Tables[CurrentLanguageCode];
    }
}
