/*
 * Connects the plugin to global settings so the custom-title enable flag reaches the jump-list
 * retriever at startup and again on each settings change. During construction it may move an older
 * rules file from the data directory to the title retriever's local path. It then makes sure a
 * rules file exists, seeding it with the bundled example text. File errors in both steps are
 * logged rather than thrown, so construction still completes. Dispose ends the settings
 * subscription and disposes the title retriever.
 */
using System;
using System.IO;

using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle; 

[Plugin]
public class CustomTitlePlugin : IDisposable {

  private readonly CustomTitleRetreiver customTitleRetreiver;
  private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
  private readonly IDisposable settingsSubscription;

  public CustomTitlePlugin (GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver) {
    this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
    this.customTitleRetreiver = customTitleRetreiver;
    settingsSubscription = appSettings.SafeSubscribe (OnSettingsChanged);
    var snapshot = appSettings.GetSnapshot (null, false);
    // The current snapshot is applied directly so the retriever gets the flag at startup without
    // waiting for a change notification.
    OnSettingsChanged (snapshot);

    var oldRulesFilePath = Path.Combine (snapshot.DataDir (), "Custom title rules.txt");
    var localRulesFilePath = this.customTitleRetreiver.GetLocalRulesFilePath ();
    MigrateRulesFile (oldRulesFilePath, localRulesFilePath);

    // Runs after migration, so a file that was just moved is kept and only a missing file gets the
    // example text.
    EnsureRulesFileExists (this.customTitleRetreiver.GetLocalRulesFilePath ());
  }

  private void OnSettingsChanged (IGlobalAppSettingsSnapshot snapshot) {
    // A missing setting reads as null, and GetValueOrDefault turns that into false, so the feature
    // stays off.
    var isEnabled = snapshot.Get<bool?> ("Plugins.enableCustomTitle");
    jumpListRecentFileRetriever.SetIsEnabled (isEnabled.GetValueOrDefault ());
  }

  private void MigrateRulesFile (string oldRulesFilePath, string localRulesFilePath) {
    try {
      if (!File.Exists (oldRulesFilePath)) {
        return;
      }
      // An old file that still holds only the example text has nothing user-written in it, so it
      // is deleted instead of moved.
      if (File.ReadAllText (oldRulesFilePath) == Resource.Title_rule_example_txt) {
        File.Delete (oldRulesFilePath);
      } else if (File.Exists (localRulesFilePath)) {
        // An existing local file is replaced only while it still holds the example; otherwise both
        // files are left untouched.
        if (File.ReadAllText (localRulesFilePath) == Resource.Title_rule_example_txt) {
          File.Delete (localRulesFilePath);
          File.Move (oldRulesFilePath, localRulesFilePath);
        }
      } else {
        EnsureDirectoryExists (localRulesFilePath);
        File.Move (oldRulesFilePath, localRulesFilePath);
      }
    } catch (Exception ex) {
      ApplicationLog.WriteError (ex);
    }
  }

  private void EnsureRulesFileExists (string rulesFilePath) {
    try {
      if (File.Exists (rulesFilePath)) {
        return;
      }
      EnsureDirectoryExists (rulesFilePath);
      File.WriteAllText (rulesFilePath, Resource.Title_rule_example_txt);
      ApplicationLog.WriteInfo ("File doesn't exist, creating new: {0}", rulesFilePath);
    } catch (Exception ex) {
      ApplicationLog.WriteError (ex);
    }
  }

  private static void EnsureDirectoryExists (string filePath) {
    var directory = Path.GetDirectoryName (filePath);

    // GetDirectoryName returns null for a root path, and then no directory is created.
    if (directory is not null) {
      if (!Directory.Exists (directory)) {
        Directory.CreateDirectory (directory);
      }
    }
  }

  public void Dispose () {
    settingsSubscription.Dispose ();
    customTitleRetreiver.Dispose ();
  }
}
