/*
 * Checks a scanned asset against a set of rules. Each rule pairs an async test that decides
 * whether it applies with an async action that produces a RuleResult, and Run calls them in that
 * order. The named static properties build rules that compare the asset's expected location, cost
 * center and audit state with the values in RuleParams. Each then reads a Permission setting from
 * DataService and either passes, asks the user through ctx.UI, or returns a failure with stop set.
 * AssetRules collects five of these rules into one list in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static LorreDor.App;
using LorreDor.Lang.Resx;
using LorreDor.Data.Enums;
using LorreDor.Model.DB;

namespace LorreDor.Model.Rules
{
    /// <summary>
    /// Holds a rule's name and its two delegates. The named rules are built with the name
    /// constructor plus an object initializer, which can set the private delegate setters because
    /// it runs inside the class.
    /// </summary>
    public class Rule
    {

        public string Name { get; private set; }

        /// <summary>
        /// Decides whether the rule applies. When it yields false, Run skips PerformCheck and
        /// reports success.
        /// </summary>
        private Func<RuleEngineContext, RuleParams, Task<bool>> CheckRequired { get; set; }
        /// <summary>
        /// Produces the real outcome. It also receives the shared RuleEngineState, which the rules
        /// below pass on to ctx.NotifyOnce.
        /// </summary>
        private Func<RuleEngineContext, RuleParams, RuleEngineState, Task<RuleResult>> PerformCheck { get; set; }

        /// <summary>
        /// Sets only the name. The delegates stay null until an object initializer assigns them, as
        /// every static rule below does.
        /// </summary>
        public Rule(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Sets only the delegates, so Name stays null and Run stamps null onto each result.
        /// </summary>
        public Rule(Func<RuleEngineContext, RuleParams, Task<bool>> cr, Func<RuleEngineContext, RuleParams, RuleEngineState, Task<RuleResult>> pc)
        {
            CheckRequired = cr;
            PerformCheck = pc;
        }

        /// <summary>
        /// Calls the applicability test, then the action only if the test returned true, and stamps
        /// this rule's Name on whatever result comes back. An exception from either delegate,
        /// including a call through a null delegate, is caught and turned into a RuleResult built
        /// from the exception, so callers always get a result.
        /// </summary>
        public async Task<RuleResult> Run(RuleEngineContext context, RuleParams ruleParams, RuleEngineState state)
        {
            try
            {
                if (await CheckRequired(context, ruleParams))
                {
                    var res = await PerformCheck(context, ruleParams, state);
                    res.RuleName = this.Name;
                    return res;
                }
                else
                {
                    // A rule that does not apply counts as passed. For example, an asset already
                    // at the scanned location gets a true result from AssetRuleLocationMove
                    // without any prompt.
                    return new RuleResult(true) { RuleName = this.Name };
                }
            }
            catch (Exception ex)
            {
                return new RuleResult(ex) { RuleName = this.Name };
            }
        }

        /// <summary>
        /// Skeleton that shows the shape of a rule: it always applies, and its action fails with
        /// stop set.
        /// </summary>
        public static Rule RuleTemplate
        {
            get
            {
                return new Rule("RuleTemplate")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) => { return Task.FromResult(true); /*Check is action required*/ },
                    PerformCheck = (RuleEngineContext ctx, RuleParams p, RuleEngineState st) => { return Task.FromResult(new RuleResult(false, stop: true)); /*Do action*/ }
                };
            }
        }

        /// <summary>
        /// Applies when a non-new asset is scanned at a location whose code differs from its
        /// expected location. For example, expected code A scanned at B runs the action, while a
        /// first-time scan of the same asset never does.
        /// </summary>
        public static Rule AssetRuleLocationMove
        {
            get
            {
                return new Rule("AssetRuleLocationMove")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) =>
                    {
                        //Does location code from asset and scanned location code match
                        if (p.CurrentAsset.ExpectedLocation == p.CurrentLocation.Code) { return Task.FromResult(false); }
                        //If asset is new(scanned first time) don't move it(set new Loaction)
                        if (p.CurrentAsset.IsNew == true)
                        {
                            return Task.FromResult(false);
                        }
                        return Task.FromResult(true);
                    },

                    PerformCheck = async (RuleEngineContext ctx, RuleParams p, RuleEngineState st) =>
                    {
                        // Yes passes at once with no prompt or notify call. Every other value
                        // reaches NotifyOnce first.
                        Permission perm = DataService.IsAllowAssetLocationMove();
                        //alw everything
                        if (perm == Permission.Yes) { return new RuleResult(true); }

                        // Called with false on every path that does not pass immediately, before
                        // any dialog, with the shared state passed along.
                        ctx.NotifyOnce(false, st);
                        // Ask prompts only when the params are not silent. A silent Ask falls
                        // through to the stopping result at the end with no dialog.
                        if (perm == Permission.Ask && !p.IsSilent)
                        {
                            // The expected location code may not resolve to an entity. In that
                            // case the message shows a slash for both its code and its name.
                            InventoryLocation invLoc = DataService.GetInventoryLocationForCode(p.CurrentAsset.ExpectedLocation);
                            bool answer = await ctx.UI.DisplayAlert(AppResources.titleAskMoveLocation,
                                                         String.Format(AppResources.msgMoveLocation,
                                                                                               DataService.GetCodeValueForEntity(p.CurrentAsset),
                                                                                               DataService.GetNameValueForEntity(p.CurrentAsset),
                                                                                               invLoc != null ? DataService.GetCodeValueForEntity(invLoc) : "/",
                                                                                               invLoc != null ? DataService.GetNameValueForEntity(invLoc) : "/",
                                                                                               p.CurrentLocation != null ? App.Helper.TrimString(DataService.GetCodeValueForEntity(p.CurrentLocation)) : "/",
                                                                                               p.CurrentLocation != null ? App.Helper.TrimString(DataService.GetNameValueForEntity(p.CurrentLocation)) : "/"),
                                                                                                AppResources.btnYes, AppResources.btnNo);
                            if (answer)
                            {
                                return new RuleResult(true);
                            }
                            else
                            {
                                return new RuleResult(false, stop: true);
                            }
                        }
                        // Only No shows an explanatory dialog before stopping. A silent Ask
                        // reaches the same stop without it.
                        if (perm == Permission.No)
                        {
                            await ctx.UI.DisplayAlert(AppResources.titleLocationChange, AppResources.msgAssetLocationChangeNotAllowed, AppResources.btnOk);
                        }
                        return new RuleResult(false, stop: true);
                    }

                };
            }
        }

        /// <summary>
        /// Follows the same flow as the location rule, but for cost centers. It applies only when a
        /// cost center is selected, that cost center differs from the asset's expected one, and the
        /// asset is not new.
        /// </summary>
        public static Rule AssetRuleCostCenterMove
        {
            get
            {
                return new Rule("AssetRuleCostCenterMove")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) =>
                                    {
                                        // With no cost center selected, this rule does not apply.
                                        // AssetRuleAuditWithoutCostCenter handles that case
                                        // instead.
                                        if (p.CurrentCostCenter == null) { return Task.FromResult(false); }
                                        if (p.CurrentAsset.ExpectedCostCenter == p.CurrentCostCenter?.Code) { return Task.FromResult(false); }
                                        if (p.CurrentAsset.IsNew == true) { return Task.FromResult(false); }
                                        return Task.FromResult(true);
                                    },
                    PerformCheck = async (RuleEngineContext ctx, RuleParams p, RuleEngineState st) =>
                    {
                        Permission perm = DataService.IsAllowAssetCostCenterMove();
                        if (perm == Permission.Yes) { return new RuleResult(true); }
                        ctx.NotifyOnce(false, st);
                        if (perm == Permission.Ask && !p.IsSilent)
                        {
                            // The message here uses names only, not codes. An expected cost center
                            // that does not resolve prints as a slash.
                            InventoryCostCenter InvCC = DataService.GetInventoryCostCenterForCode(p.CurrentAsset.ExpectedCostCenter);

                            bool answer = await ctx.UI.DisplayAlert(AppResources.titleAskMoveCostCenter,
                                                                                             String.Format(AppResources.msgMoveCostCenter,
                                                                                                                       DataService.GetNameValueForEntity(p.CurrentAsset),
                                                                                                                       InvCC != null ? DataService.GetNameValueForEntity(InvCC) : "/",
                                                                                                                       p.CurrentCostCenter != null ? App.Helper.TrimString(DataService.GetNameValueForEntity(p.CurrentCostCenter)) : "/"),
                                                                                                        AppResources.btnYes, AppResources.btnNo);
                            if (answer)
                            {
                                return new RuleResult(true);
                            }
                            else
                            {
                                return new RuleResult(false, stop: true);
                            }
                        }
                        // Both No and a silent Ask stop here without a dialog, unlike the location
                        // rule, which explains a refusal.
                        return new RuleResult(false, stop: true);
                    }
                };
            }
        }

        /// <summary>
        /// Applies only when no cost center is selected but the asset expects one. A selected cost
        /// center, or an asset with no expected cost center, lets it pass untouched.
        /// </summary>
        public static Rule AssetRuleAuditWithoutCostCenter
        {
            get
            {
                return new Rule("AssetRuleAuditWithoutCostCenter")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) =>
                                    {
                                        if (p.CurrentCostCenter == null)
                                        {
                                            if (p.CurrentAsset.ExpectedCostCenter != null) { return Task.FromResult(true); }
                                            else { return Task.FromResult(false); }
                                        }
                                        else
                                        {
                                            return Task.FromResult(false);
                                        }
                                    },
                    PerformCheck = async (RuleEngineContext ctx, RuleParams p, RuleEngineState st) =>
                    {
                        // Same pattern: Yes passes, Ask prompts unless silent, and anything else
                        // stops after NotifyOnce.
                        Permission perm = DataService.IsAllowAuditWhenNoCostCenterIsSelected();
                        if (perm == Permission.Yes) { return new RuleResult(true); }
                        ctx.NotifyOnce(false, st);
                        if (perm == Permission.Ask && !p.IsSilent)
                        {
                            bool answer = await ctx.UI.DisplayAlert(AppResources.titleNotification, AppResources.titleAskAuditNoCostCenter, AppResources.btnYes, AppResources.btnNo);
                            if (answer) { return new RuleResult(true); } else { return new RuleResult(false, stop: true); }
                        }
                        return new RuleResult(false, stop: true);
                    }
                };
            }
        }

        /// <summary>
        /// Applies to any asset that already has an audit time, and asks whether to audit it again.
        /// </summary>
        public static Rule AssetRuleAllowReaudit
        {
            get
            {
                return new Rule("AssetRuleAllowReaudit")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) =>
                                    {
                                        if (p.CurrentAsset.AuditTime == null) { return Task.FromResult(false); }
                                        return Task.FromResult(true);
                                    },
                    PerformCheck = async (RuleEngineContext ctx, RuleParams p, RuleEngineState st) =>
                    {
                        // Here the setting controls only the notification. No lets the reaudit
                        // pass silently, and any other value shows the dialog. Unlike the other
                        // rules, IsSilent is not checked.
                        if (DataService.IsDiplayReauditNotification() == Permission.No) { return new RuleResult(true); }

                        ctx.NotifyOnce(false, st);
                        String auditUserName = App.DataService.GetAccountUserName(p.CurrentAsset.AuditUser.Value);
                        // The location shown is the asset's actual location, not its expected one.
                        // An unresolved code prints as an empty string.
                        InventoryLocation invLoc = DataService.GetInventoryLocationForCode(p.CurrentAsset.ActualLocation);
                        // Local offset from UTC at the audit time, e.g. 2.0 hours at UTC+2 or 5.5 at
                        // UTC+5:30; AuditTime 08:00 is then shown as 10:00 at UTC+2.
                        var diffDates = TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(p.CurrentAsset.AuditTime.Value, DateTimeKind.Utc));
                        // Treats the stored AuditTime as UTC and shifts a copy by that offset for
                        // display only.
                        var audit_dates = p.CurrentAsset.AuditTime.Value.AddHours(diffDates.TotalHours);
                        // Yes allows the reaudit. No returns a failure with stop set.
                        bool answer = await ctx.UI.DisplayAlert(AppResources.titleReaudit,
                                                         String.Format(AppResources.msgReaudit,
                                                                      audit_dates,
                                                                      invLoc != null ? App.Helper.TrimString(DataService.GetNameValueForEntity(invLoc)) : "", auditUserName),
                                                         AppResources.btnYes, AppResources.btnNo);
                        if (answer)
                        {
                            return new RuleResult(true);
                        }
                        else
                        {
                            return new RuleResult(false, stop: true);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Applies only when no location is selected. It then shows a notice and always stops, with
        /// no permission setting involved.
        /// </summary>
        public static Rule AssetRuleLocationSelected
        {
            get
            {
                return new Rule("AssetRuleLocationSelected")
                {
                    CheckRequired = (RuleEngineContext ctx, RuleParams p) =>
                                    {
                                        if (p.CurrentLocation == null) { return Task.FromResult(true); }
                                        return Task.FromResult(false);
                                    },
                    PerformCheck = async (RuleEngineContext ctx, RuleParams p, RuleEngineState st) =>
                    {
                        ctx.NotifyOnce(false, st);
                        await ctx.UI.DisplayAlert(AppResources.titleNotification, AppResources.msgNoLocation, AppResources.btnOk);
                        return new RuleResult(false, stop: true);
                    }
                };
            }
        }


        /// <summary>
        /// Filled once when the type is initialized. Each getter call creates a fresh Rule
        /// instance. Anyone iterating the list sees the missing-location check first and the
        /// reaudit check last.
        /// </summary>
        public static List<Rule> AssetRules = new List<Rule>() {
            Rule.AssetRuleLocationSelected,
            Rule.AssetRuleAuditWithoutCostCenter,
            Rule.AssetRuleLocationMove,
            Rule.AssetRuleCostCenterMove,
            Rule.AssetRuleAllowReaudit
        };
    }
}
