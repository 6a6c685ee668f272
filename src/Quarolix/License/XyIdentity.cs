/*
 * Holds one device's identity values, including the request code shown and copied in the licence
 * window.
 */
namespace Quarolix.License
{
    // 設備識別
    internal sealed class XyIdentity
    {
        public string HardwareId;
        public string SystemId;
        public string Code;      // 申請碼（顯示與複製用）
        public int Weak;
        public string Source;
        public string Disk;
    }
}
