/*
 * Scan progress as a count done so far and a total, both set once.
 */
namespace KVMClient {
  public class UnitIPProgressInfo {
    public readonly int CurrentScannedCount;
    public readonly int TotalScanCount;
    public UnitIPProgressInfo(int currentScannedCount, int totalScanCount) {
      CurrentScannedCount = currentScannedCount;
      TotalScanCount = totalScanCount;
    }
  }
}
