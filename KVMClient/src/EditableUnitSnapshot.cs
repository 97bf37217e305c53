/*
 * Mutable record of one unit's state (identity, presence, address, responsiveness, privileges,
 * device type, context and settings) that AsUnitSnapshot turns into a UnitSnapshot. Urn, Uuid and
 * SyncLock are fixed by the constructor; the other properties can be changed afterwards.
 */
namespace KVMClient {
  using System;
  using Extio3.Types;

  internal class EditableUnitSnapshot {
    public EditableUnitSnapshot(string urn, string uuid, bool isPresent, Uri uri, UnitResponsiveness responsiveness, UserPrivileges privileges, DeviceType deviceType, object context, object defaultSettings, string physicalAddress, string lastKnownFriendlyName) {
      // A private lock object per instance, exposed so code that writes these properties can hold
      // the same lock that AsUnitSnapshot takes.
      SyncLock = new object();
      Urn = urn;
      Uuid = uuid;
      IsPresent = isPresent;
      Uri = uri;
      Responsiveness = responsiveness;
      UserPrivileges = privileges;
      DeviceType = deviceType;
      // The as cast turns any context that is not a Context into null rather than throwing.
      Context = context as Context;
      DefaultSettings = defaultSettings;
      PhysicalAddress = physicalAddress;
      LastKnownFriendlyName = lastKnownFriendlyName;
    }
    public object SyncLock { get; private set; }
    public string Urn { get; private set; }
    public string Uuid { get; private set; }
    public bool IsPresent { get; set; }
    public Uri Uri { get; set; }
    public UnitResponsiveness Responsiveness { get; set; }
    public UserPrivileges UserPrivileges { get; set; }
    public DeviceType DeviceType { get; set; }
    public Context Context { get; set; }
    public object DefaultSettings { get; set; }
    public string PhysicalAddress { get; set; }
    public string LastKnownFriendlyName { get; set; }
    public UnitSnapshot AsUnitSnapshot() {
      // Every property is read while SyncLock is held, so a writer that also locks SyncLock cannot
      // change values partway through the copy.
      lock(SyncLock) {
        // Only Context goes through DeepClone; the other properties are passed to UnitSnapshot as
        // they stand, and a null Context stays null.
        var context = Context?.DeepClone() as Context;
        return new UnitSnapshot(Urn, Uuid, IsPresent, Uri, Responsiveness, UserPrivileges, DeviceType, context, DefaultSettings, PhysicalAddress, LastKnownFriendlyName); 
      }
    }
  }
}
