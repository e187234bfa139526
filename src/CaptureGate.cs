namespace Welmetia;

/// <summary>Aynı anda tek ekran seçimi (arayüz iş parçacığında kullanılır).</summary>
internal static class CaptureGate
{
    public static bool Busy { get; private set; }

    public static bool TryEnter()
    {
        if (Busy) return false;
        Busy = true;
        return true;
    }

    public static void Exit() => Busy = false;
}
