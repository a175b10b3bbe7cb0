namespace SistemIzleyici.Services;

/// <summary>Hangi ölçü hangi eşikle, ne kadar süre üstündeyse haber verilsin. Her şey açılır-kapanır.</summary>
public sealed class AlertSettings
{
    public bool Enabled { get; set; } = true;

    public bool CpuTempEnabled { get; set; } = true;
    public double CpuTempLimit { get; set; } = 90;

    public bool GpuTempEnabled { get; set; } = true;
    public double GpuTempLimit { get; set; } = 85;

    /// <summary>
    /// Unlike the others, CPU load alerts start switched off.
    /// </summary>
    public bool CpuLoadEnabled { get; set; }
    public double CpuLoadLimit { get; set; } = 95;

    public bool RamEnabled { get; set; } = true;
    public double RamLimit { get; set; } = 90;

    /// <summary>Anlık dalganın eşiği geçmiş sayılması için kaç sn üstünde kalması gerektiği</summary>
    public int SustainSeconds { get; set; } = 10;

    /// <summary>Aynı ölçü için iki uyarı arasında bekleme</summary>
    public int CooldownMinutes { get; set; } = 5;

    // Kayıt dosyasında ne olduğu belli olmayan bir değer uygulamanın davranışını kilitleyemez
    public void Normalize()
    {
        // Math.Clamp passes NaN through, so non-finite values fall back to the default instead.
        // For example, 150 becomes 110 and NaN becomes 90.
        CpuTempLimit = Clamp(CpuTempLimit, 40, 110, 90);
        GpuTempLimit = Clamp(GpuTempLimit, 40, 110, 85);
        CpuLoadLimit = Clamp(CpuLoadLimit, 10, 100, 95);
        RamLimit = Clamp(RamLimit, 10, 100, 90);
        // Integers cannot be NaN. A stored 0 becomes 1, so an alert never fires on the very first
        // reading above the limit.
        SustainSeconds = Math.Clamp(SustainSeconds, 1, 300);
        CooldownMinutes = Math.Clamp(CooldownMinutes, 1, 120);
    }

    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
