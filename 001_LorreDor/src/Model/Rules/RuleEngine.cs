using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorreDor.Model.DB;
using LorreDor.Model.Enums;
using Xamarin.Forms;

namespace LorreDor.Model.Rules
{
    /// <summary>
    /// Runs Rule.AssetRules in order for the last given params and collects their results. A
    /// result with BreakExecution ends the run.
    /// </summary>
    public class RuleEngine
    {
        private readonly RuleEngineContext context;
        private RuleParams ruleParams;

        public RuleEngine(Page ui)
        {
            context = new RuleEngineContext(ui);
        }

        public void UpdateSettings(NotificationSettings settings)
        {
            context.Settings = settings;
        }

        public void UpdateParams(RuleParams ruleParams)
        {
            this.ruleParams = ruleParams;
        }

        public async Task<RuleEngineResult> Run()
        {
            var state = new RuleEngineState();
            var results = new List<RuleResult>();
            foreach (Rule rule in Rule.AssetRules)
            {
                RuleResult result = await rule.Run(context, ruleParams, state);
                results.Add(result);
                if (result.BreakExecution)
                {
                    break;
                }
            }
            return new RuleEngineResult(results);
        }
    }

    /// <summary>
    /// What the rules reach during a run: the page that shows their alerts and the notification
    /// settings.
    /// </summary>
    public class RuleEngineContext
    {
        public Page UI { get; }
        public NotificationSettings Settings { get; set; }

        public RuleEngineContext(Page ui)
        {
            UI = ui;
        }

        /// <summary>
        /// Sounds (and vibrates, if enabled) for the outcome, at most once per run.
        /// </summary>
        public void NotifyOnce(bool success, RuleEngineState state)
        {
            if (state.Notified)
            {
                return;
            }
            state.Notified = true;
            if (success ? Settings.VibrateOnSuccess : Settings.VibrateOnError)
            {
                App.Helper.Vibrate(success ? VibrateType.Notification : VibrateType.Error);
            }
            App.Helper.Sound.PlaySound(Settings.SoundVolume, success ? SoundType.Notification : SoundType.Error);
        }
    }

    /// <summary>
    /// State of one run, shared by its rules.
    /// </summary>
    public class RuleEngineState
    {
        public bool Notified { get; set; }
    }

    public class RuleParams
    {
        public InventoryAsset CurrentAsset { get; }
        public InventoryLocation CurrentLocation { get; }
        public InventoryCostCenter CurrentCostCenter { get; }
        public AuditType AuditType { get; }
        /// <summary>
        /// Set for automatic audits: Ask permissions then refuse without asking.
        /// </summary>
        public bool IsSilent { get; }

        public RuleParams(InventoryAsset asset, InventoryLocation location, InventoryCostCenter costCenter, AuditType auditType, bool silent)
        {
            CurrentAsset = asset;
            CurrentLocation = location;
            CurrentCostCenter = costCenter;
            AuditType = auditType;
            IsSilent = silent;
        }
    }

    /// <summary>
    /// Outcome of one rule. A thrown exception fails and stops the run.
    /// </summary>
    public class RuleResult
    {
        public string RuleName { get; set; }
        public bool Success { get; }
        public bool BreakExecution { get; }
        public Exception Exception { get; }

        public RuleResult(bool success, bool stop = false)
        {
            Success = success;
            BreakExecution = stop;
        }

        public RuleResult(Exception exception) : this(false, true)
        {
            Exception = exception;
        }
    }

    public class RuleEngineResult
    {
        public IEnumerable<RuleResult> Results { get; }
        public bool HasErrors => Results.Any(x => !x.Success);

        public RuleEngineResult(IEnumerable<RuleResult> results)
        {
            Results = results;
        }
    }

    public class NotificationSettings
    {
        public int SoundVolume { get; set; }
        public bool VibrateOnSuccess { get; set; }
        public bool VibrateOnError { get; set; }
    }
}
