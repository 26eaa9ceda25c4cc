/*
 * Holds startup until a license or an active trial permits use, or until the user leaves.
 * EnsureLicenseReady verifies any cached license once and then loops. On each pass it re-reads
 * access, returns true once use is allowed, and otherwise shows a three-option dialog. The user's
 * choice retries after activation, starts a trial, or returns false.
 */
namespace PhotoAny.Services;

using System;
using System.Collections.Generic;
using System.Windows;
using PhotoAny.Models;

public static class LicenseGateService
{
    /// <summary>
    /// Text is looked up in whichever language is current at call time.
    /// </summary>
    private static string L(string key)
    {
        return LocalizationService.Get(key, LocalizationService.CurrentLanguage);
    }

    private const string ActivateResult = "Activate";
    private const string TrialResult = "Trial";
    private const string ExitResult = "Exit";

    public static bool EnsureLicenseReady(Window? owner)
    {
        LicenseSettings settings = LicenseSettingsService.Load();
        LicenseService.Instance.VerifyCachedLicense(settings);

        while (true)
        {
            AppAccessState access = AppAccessService.Refresh();
            AppLogService.Info($"Application access gate. Kind={access.Kind}, License={access.LicenseState.Status}, TrialExpiresAt={access.TrialExpiresAtUtc:O}.");
            if (access.CanUseApplication)
            {
                return true;
            }

            // A trial can start only from the not-started state. This flag picks the button label
            // and is checked again below, so choosing the trial option after expiry ends the loop,
            // like Exit does.
            bool canStartTrial = access.Kind == AppAccessKind.TrialNotStarted;
            // Any denied state other than an expired trial is reported with the first-launch
            // reason.
            TelemetryService.Track("paywall_shown", "reason", access.Kind == AppAccessKind.TrialExpired ? "trial_expired" : "first_launch");
            string result = AppDialogService.ShowOptions(
                owner,
                L("Access.GateTitle"),
                L(access.Kind == AppAccessKind.TrialExpired ? "Access.GateDescriptionExpired" : "Access.GateDescription"),
                [
                    new AppDialogService.DialogOption(L("Access.Close"), ExitResult, AppDialogService.DialogButtonRole.Secondary, true),
                    new AppDialogService.DialogOption(L("Access.Activate"), ActivateResult, AppDialogService.DialogButtonRole.Secondary, true),
                    new AppDialogService.DialogOption(L(canStartTrial ? "Access.StartTrial" : "Access.TrialEnded"), TrialResult, AppDialogService.DialogButtonRole.Primary, canStartTrial)
                ],
                defaultResult: ExitResult);

            // After an activation attempt, successful or not, the loop re-evaluates access from
            // the top.
            if (string.Equals(result, ActivateResult, StringComparison.Ordinal))
            {
                if (ActivationCodeDialogService.ShowAndActivate(owner, settings))
                {
                    AppAccessService.Refresh();
                }
                continue;
            }

            if (string.Equals(result, TrialResult, StringComparison.Ordinal) && canStartTrial)
            {
                AppAccessState startedAccess = AppAccessService.StartTrial();
                if (startedAccess.CanUseApplication)
                {
                    TelemetryService.Track("trial_started", (IReadOnlyDictionary<string, object>?)null);
                    return true;
                }

                AppDialogService.ShowInfo(owner, L("Access.TrialStartFailedTitle"), L("Access.TrialStartFailed"), L("Buttons.OK"));
                continue;
            }

            // Exit, the default result and any unmatched result end the loop and deny access.
            break;
        }

        return false;
    }
}
