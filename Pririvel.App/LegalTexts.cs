namespace Pririvel.App;

/// <summary>Legal documents for the Windows app (Impressum, privacy policy).</summary>
public static class LegalTexts
{
    /// <summary>
    /// Declared const, so its value is copied into every assembly that references it at compile
    /// time; those assemblies must be rebuilt before they show a changed value.
    /// </summary>
    public const string Copyright = "© 2026 Bratebex Studio";
    /// <summary>
    /// Also const, so the same rebuild rule holds; it is stored as a plain string rather than a
    /// Uri, so anything that opens it has to parse it first.
    /// </summary>
    public const string StudioUrl = "https://bratebex.example";

    /// <summary>Deutsch (§ 5 DDG Impressum). Die Übersetzung kommt danach — das deutsche
    /// Dokument ist rechtlich verbindlich.</summary>
    public const string Impressum = """
        Impressum

        Angaben gemäß § 5 DDG

        BRATEBEX
        Inh. Max Mustermann
        Musterstraße 1
        12345 Musterstadt
        Deutschland

        Kontakt
        E-Mail: support@bratebex.example
        """;

    /// <summary>Deutsch (DSGVO Art. 13). Перевод ниже.</summary>
    public const string Datenschutz = """
        Datenschutzerklärung – Pririvel
        Stand: 07.11.2026

        1. Verantwortlicher
        BRATEBEX, Inh. Max Mustermann, Musterstraße 1, 12345 Musterstadt, Deutschland. E-Mail: support@bratebex.example (siehe Impressum).

        2. Übertragung des Tons
        Pririvel überträgt den Ton des Smartphone-Mikrofons direkt an Ihren Computer – im lokalen WLAN oder über ein USB-Kabel. Der Ton wird weder an uns noch an Dritte gesendet und von Pririvel nicht gespeichert.

        3. Prüfung auf Updates
        Beim Start der App und beim Klick auf „Проверить обновления“ fragt die App unseren Update-Server ab. Dabei werden übermittelt: Ihre IP-Adresse (technisch notwendig), die Plattform (Android oder Windows) und die Versionsnummer der App. Bei einem Update wird die Installationsdatei von diesem Server geladen.
        Zweck: Bereitstellung von Updates. Rechtsgrundlage: Art. 6 Abs. 1 lit. f DSGVO (berechtigtes Interesse an der Bereitstellung aktueller, funktionsfähiger Versionen).
        Speicherdauer: Unser Update-Server legt keine Protokolle dieser Anfragen an; die IP-Adresse wird nur für die Dauer der Verbindung verarbeitet.
        Die Verbindung zum Update-Server ist derzeit nicht verschlüsselt (HTTP).

        4. Hosting
        Der Update-Server wird bei der Hetzner Online GmbH, Industriestr. 25, 91710 Gunzenhausen, Deutschland, betrieben. Standort des Servers: Nürnberg, Deutschland.

        5. Auf Ihrem Gerät gespeicherte Daten
        Ihre Einstellungen (Qualität, Verstärkung, Filter, automatische Updates) und das Datum der letzten Update-Prüfung werden nur auf Ihrem Gerät gespeichert. Das Windows-Programm schreibt technische Protokolldateien in seinen Programmordner (Unterordner „logs“). Diese Daten verlassen Ihr Gerät nicht.

        6. Berechtigungen (Android)
        Mikrofon – für die Aufnahme des Tons. Benachrichtigungen und Vordergrunddienst – damit die Übertragung bei ausgeschaltetem Bildschirm weiterläuft. WLAN- und Netzwerkstatus – zum Verbinden mit Ihrem Computer im lokalen Netz. Installation von Apps – nur zum Installieren heruntergeladener Updates. Bluetooth – in der aktuellen Version nicht verwendet.

        7. Keine Cookies, keine Analyse, keine Werbung
        Pririvel verwendet keine Cookies, keine Analyse- oder Tracking-Dienste, keine Werbung und kein Benutzerkonto.

        8. Kinder
        Die App richtet sich nicht speziell an Kinder unter 16 Jahren. Abgesehen von der technisch notwendigen IP-Adresse bei der Update-Prüfung werden keine personenbezogenen Daten erhoben.

        9. Ihre Rechte
        Sie haben das Recht auf Auskunft (Art. 15 DSGVO), Berichtigung (Art. 16), Löschung (Art. 17), Einschränkung der Verarbeitung (Art. 18), Datenübertragbarkeit (Art. 20) und Widerspruch (Art. 21). Sie können sich bei einer Datenschutz-Aufsichtsbehörde beschweren (Art. 77 DSGVO), z. B. beim Hessischen Beauftragten für Datenschutz und Informationsfreiheit. Kontakt: support@bratebex.example.

        ────────────

        Политика конфиденциальности (перевод; действует немецкий текст выше)

        • Звук идёт с телефона прямо на ваш компьютер — по домашнему Wi-Fi или по USB-кабелю. Нам и третьим лицам он не отправляется и не сохраняется.
        • При запуске и по кнопке «Проверить обновления» приложение обращается к нашему серверу обновлений в Германии (Hetzner, Нюрнберг). Сервер получает ваш IP-адрес, вид устройства (Android или Windows) и номер версии. Журналы этих запросов наш сервер не ведёт. Соединение пока не шифруется.
        • Настройки и дата последней проверки хранятся только на вашем устройстве. Программа для Windows пишет технические журналы в свою папку (logs). Это не покидает ваше устройство.
        • Нет cookies, аналитики, рекламы и учётных записей.
        • Ваши права: узнать, исправить, удалить данные, ограничить обработку, перенести их, возразить, пожаловаться в надзорный орган. Связь: support@bratebex.example.
        """;
}
