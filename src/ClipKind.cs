namespace Welmetia;

/// <summary>Kopyalanan şey: metin, bağlantı veya resim.</summary>
internal enum ClipKind
{
    // Values are implicit from zero, so reordering members changes them.
    Text,
    Link,
    Image,
}
