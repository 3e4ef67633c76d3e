namespace Belnevo.Common;

/// <summary>Mesaj tipleri. Ağ üzerindeki ilk bayt budur.</summary>
public enum Msg : byte
{
    /// <summary>
    /// Each value is the wire byte itself, so both peers must use the same numbers. 0 is unassigned
    /// and values cannot exceed 255.
    /// </summary>
    AuthReq = 1,   // viewer -> host: parola kanıtı [+ arayan adı ve ID]
    AuthOk = 2,    // host -> viewer: parola kabul edildi
    AuthFail = 3,  // host -> viewer: parola reddedildi (neden)
    Busy = 4,      // host meşgul (başka bir viewer bağlı)
    Info = 5,      // host -> viewer, şifreli: uzak ekran genişlik,yükseklik
    Frame = 6,     // host -> viewer: boyut + baytlar
    Ping = 7,      // her iki yön: ölü bağlantıyı tespit
    Pong = 8,
    Mouse = 9,     // viewer -> host
    Key = 10,      // viewer -> host
    Ctrl = 11,     // viewer -> host: Ctrl+Alt+Del gibi özel komutlar
    FrameTiles = 12, // host -> viewer: değişen döşemeler tek mesajda
    /// <summary>
    /// Reports the last frame received.
    /// </summary>
    FrameAck = 13,   // viewer -> host: alınan son karenin onayı
    AcceptReq = 14,  // host -> viewer: onay isteği
    AcceptResp = 15, // viewer -> host: onay yanıtı
    AuthChallenge = 16, // host -> viewer: nonce, salt, iterasyon [+ yetenekler]
    Elevate = 17,
    Chat = 18,       // her iki yön: düz yazı mesajı
    Clip = 19,       // her iki yön: metin panosu eşzamanlaması
    FileBegin = 20,  // viewer -> host: dosya adı ve boyutu
    FileChunk = 21,  // viewer -> host: dosya parçası
    FileAck = 22,    // host -> viewer: dosya kaydı başarı/başarısızlık
    MonitorList = 23, // host -> viewer: kullanılabilir ekranlar
    MonitorSelect = 24,// viewer -> host: monitör seç
    Cursor = 25,      // host -> viewer: uzak imleç konumu/şekli
    SendSas = 26,     // viewer -> host: CTRL+ALT+DEL gönder
    VideoH264 = 27,   // host -> viewer: H.264 kodlu görüntü karesi
    VideoCaps = 28,   // viewer -> host: H.264 çözebildiğini bildirir
    AudioData = 29,   // host -> viewer: PCM ses verisi
    AudioCaps = 30,   // viewer -> host: ses almaya hazır
    PrivacyCurtain = 31,// host->viewer: gizlilik perdesi durumu
    ClipImage = 32,   // iki yön: panodaki resim
}
