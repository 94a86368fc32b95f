namespace Bootstrap
{
static class UserSettingsInit
  {
[System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
internal static int InitCount;
static UserSettingsInit()
 {
// Runs from the IxteRiaUserSettings static constructor, after its instance exists, and marks the
// settings ready for Instance.
IxteRia.ManagedXll.IxteRiaUserSettings.InitState = 1;
 }
    }
}
