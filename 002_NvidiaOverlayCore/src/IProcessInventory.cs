/// <summary>
/// Returns a snapshot of the process inventory each time Capture is called.
/// </summary>
internal interface IProcessInventory
{
    ProcessInventorySnapshot Capture();
}
