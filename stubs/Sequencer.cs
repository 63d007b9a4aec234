// Stand-in for the host program's sequencer (NINA.Sequencer): only the types and members the plug-in
// calls, written from its callers. Plain but working: a container runs its items in order while its
// conditions hold, and runs its triggers before and after each item; items set their status.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Validations;
using NINA.Sequencer.DragDrop;

namespace NINA.Sequencer.SequenceItem {
    using NINA.Sequencer;
    /// <summary>One entry of a sequence.</summary>
    public partial interface ISequenceItem : ISequenceEntity, INotifyPropertyChanged {
        string Name { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        SequenceEntityStatus Status { get; set; }
        ISequenceContainer Parent { get; }
        int Attempts { get; set; }
        void AttachNewParent(ISequenceContainer newParent);
        Task Run(IProgress<ApplicationStatus> progress, CancellationToken token);
        Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token);
        void Skip();
        void ResetProgress();
        TimeSpan GetEstimatedDuration();
        void Initialize();
        void Teardown();
        void SequenceBlockInitialize();
        void SequenceBlockStarted();
        void SequenceBlockFinished();
        void SequenceBlockTeardown();
        object Clone();
    }

    /// <summary>The host's property-changed base for sequence entities.</summary>
    public abstract partial class SequenceEntity : ISequenceEntity, INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private string name;
        public string Name { get => name; set { name = value; RaisePropertyChanged(); } }
        public string Description { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Icon is a plain object here, while the host's is a WPF geometry.
        /// </summary>
        public object Icon { get; set; }

        private SequenceEntityStatus status;
        public SequenceEntityStatus Status { get => status; set { status = value; RaisePropertyChanged(); } }

        public ISequenceContainer Parent { get; private set; }

        public virtual void AttachNewParent(ISequenceContainer newParent) {
            Parent = newParent;
            AfterParentChanged();
        }

        public virtual void AfterParentChanged() { }
        public virtual void Initialize() { }
        public virtual void Teardown() { }
        public virtual void SequenceBlockInitialize() { }
        public virtual void SequenceBlockStarted() { }
        public virtual void SequenceBlockFinished() { }
        public virtual void SequenceBlockTeardown() { }

        /// <summary>Copies the name and look of another entity onto a clone.</summary>
        protected void CopyMetaData(SequenceEntity other) {
            Name = other.Name;
            Description = other.Description;
            Category = other.Category;
            Icon = other.Icon;
        }

        public abstract object Clone();
    }

    /// <summary>A sequence instruction: Run sets the status around Execute.</summary>
    public abstract partial class SequenceItem : SequenceEntity, ISequenceItem {
        protected SequenceItem() { }

        protected SequenceItem(SequenceItem copyMe) {
            CopyMetaData(copyMe);
            Attempts = copyMe.Attempts;
            ErrorBehavior = copyMe.ErrorBehavior;
        }

        public int Attempts { get; set; } = 1;
        public InstructionErrorBehavior ErrorBehavior { get; set; } = InstructionErrorBehavior.ContinueOnError;

        public abstract Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token);

        public virtual async Task Run(IProgress<ApplicationStatus> progress, CancellationToken token) {
            if (Status == SequenceEntityStatus.DISABLED || Status == SequenceEntityStatus.SKIPPED) {
                return;
            }
            Status = SequenceEntityStatus.RUNNING;
            for (int attempt = 1; ; attempt++) {
                try {
                    await Execute(progress, token);
                    Status = SequenceEntityStatus.FINISHED;
                    return;
                } catch (OperationCanceledException) {
                    Status = SequenceEntityStatus.CREATED;
                    throw;
                } catch (Exception exception) {
                    if (attempt < Math.Max(1, Attempts)) {
                        continue;
                    }
                    Status = SequenceEntityStatus.FAILED;
                    NINA.Core.Utility.Logger.Error($"{Name}: {exception.Message}");
                    // Every error behaviour other than ContinueOnError throws the same exception
                    // here. The host tells apart aborting the sequence, skipping the instruction
                    // set and skipping to the end instructions, and acts differently for each.
                    if (ErrorBehavior != InstructionErrorBehavior.ContinueOnError) {
                        throw new SequenceEntityFailedException(exception.Message, exception);
                    }
                    return;
                }
            }
        }

        public virtual void Skip() => Status = SequenceEntityStatus.SKIPPED;
        public virtual void ResetProgress() => Status = SequenceEntityStatus.CREATED;
        public virtual TimeSpan GetEstimatedDuration() => TimeSpan.Zero;
        public virtual Task Interrupt() => Parent?.Interrupt() ?? Task.CompletedTask;
    }

    /// <summary>Thrown when an instruction fails and its error behaviour stops the sequence.</summary>
    public partial class SequenceEntityFailedException : Exception {
        public SequenceEntityFailedException() { }
        public SequenceEntityFailedException(string message) : base(message) { }
        public SequenceEntityFailedException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace NINA.Sequencer.Container {
    using NINA.Sequencer.SequenceItem;

    /// <summary>A sequence block holding items, conditions and triggers.</summary>
    public partial interface ISequenceContainer : ISequenceItem {
        IList<ISequenceItem> Items { get; }
        IList<ISequenceItem> GetItemsSnapshot();
        IList<ISequenceCondition> Conditions { get; }
        IList<ISequenceTrigger> Triggers { get; }
        void Add(ISequenceItem item);
        bool Remove(ISequenceItem item);
        void Add(ISequenceCondition condition);
        bool Remove(ISequenceCondition condition);
        void Add(ISequenceTrigger trigger);
        bool Remove(ISequenceTrigger trigger);
        Task Interrupt();
        bool CheckConditions(ISequenceItem previousItem, ISequenceItem nextItem);
    }

    /// <summary>Runs its items one after the other, looping while its conditions hold.</summary>
    public partial class SequentialContainer : SequenceItem, ISequenceContainer, IConditionable, ITriggerable {
        private readonly object lockObject = new object();
        private CancellationTokenSource interruptSource;

        public SequentialContainer() { }

        public IList<ISequenceItem> Items { get; } = new ObservableCollection<ISequenceItem>();
        public IList<ISequenceCondition> Conditions { get; } = new ObservableCollection<ISequenceCondition>();
        public IList<ISequenceTrigger> Triggers { get; } = new ObservableCollection<ISequenceTrigger>();
        public bool IsExpanded { get; set; } = true;

        /// <summary>What keeps the container from running, as its last Validate found.</summary>
        public IList<string> Issues { get; protected set; } = new List<string>();

        /// <summary>Validates each item and condition that can be, and collects their issues.</summary>
        public virtual bool Validate() {
            var issues = new List<string>();
            foreach (var entity in Items.Cast<object>().Concat(Conditions).Concat(Triggers)) {
                if (entity is IValidatable validatable && !validatable.Validate()) {
                    issues.AddRange(validatable.Issues);
                }
            }
            Issues = issues;
            return issues.Count == 0;
        }

        public IList<ISequenceItem> GetItemsSnapshot() {
            lock (lockObject) {
                return Items.ToList();
            }
        }

        public IList<ISequenceCondition> GetConditionsSnapshot() => Conditions.ToList();

        public IList<ISequenceTrigger> GetTriggersSnapshot() => Triggers.ToList();

        public virtual void Add(ISequenceItem item) {
            lock (lockObject) {
                Items.Add(item);
            }
            item.AttachNewParent(this);
        }

        public virtual bool Remove(ISequenceItem item) {
            lock (lockObject) {
                return Items.Remove(item);
            }
        }

        public virtual void Add(ISequenceCondition condition) {
            Conditions.Add(condition);
            condition.AttachNewParent(this);
        }

        public virtual bool Remove(ISequenceCondition condition) => Conditions.Remove(condition);

        public virtual void Add(ISequenceTrigger trigger) {
            Triggers.Add(trigger);
            trigger.AttachNewParent(this);
        }

        public virtual bool Remove(ISequenceTrigger trigger) => Triggers.Remove(trigger);

        public virtual Task Interrupt() {
            interruptSource?.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>True while every condition lets the loop go on.</summary>
        public virtual bool CheckConditions(ISequenceItem previousItem, ISequenceItem nextItem) {
            foreach (var condition in Conditions.ToList()) {
                if (condition.Status != SequenceEntityStatus.DISABLED && !condition.Check(previousItem, nextItem)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Runs each trigger whose ShouldTrigger says so, before the next item.</summary>
        public virtual async Task RunTriggers(ISequenceItem previousItem, ISequenceItem nextItem, IProgress<ApplicationStatus> progress, CancellationToken token) {
            foreach (var trigger in Triggers.ToList()) {
                if (trigger.Status != SequenceEntityStatus.DISABLED && trigger.ShouldTrigger(previousItem, nextItem)) {
                    await trigger.Run(this, progress, token);
                }
            }
        }

        /// <summary>Runs each trigger whose ShouldTriggerAfter says so, after the previous item.</summary>
        public virtual async Task RunTriggersAfter(ISequenceItem previousItem, ISequenceItem nextItem, IProgress<ApplicationStatus> progress, CancellationToken token) {
            foreach (var trigger in Triggers.ToList()) {
                if (trigger.Status != SequenceEntityStatus.DISABLED && trigger.ShouldTriggerAfter(previousItem, nextItem)) {
                    await trigger.Run(this, progress, token);
                }
            }
        }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            using var source = CancellationTokenSource.CreateLinkedTokenSource(token);
            interruptSource = source;
            foreach (var condition in Conditions.ToList()) {
                condition.SequenceBlockInitialize();
            }
            foreach (var trigger in Triggers.ToList()) {
                trigger.SequenceBlockInitialize();
            }
            try {
                ISequenceItem previous = null;
                do {
                    foreach (var condition in Conditions.ToList()) {
                        condition.SequenceBlockStarted();
                    }
                    foreach (var trigger in Triggers.ToList()) {
                        trigger.SequenceBlockStarted();
                    }
                    int ran = 0;
                    var items = Items.ToList();
                    for (int index = 0; index < items.Count; index++) {
                        var item = items[index];
                        if (!IsPending(item)) {
                            continue;
                        }
                        if (!CheckConditions(previous, item)) {
                            break;
                        }
                        // Through the interface, as the host does, so a container that re-implements it is asked.
                        await ((ITriggerable)this).RunTriggers(previous, item, progress, source.Token);
                        await item.Run(progress, source.Token);
                        // The item this pass runs next, or null when the pass ends with this one.
                        var next = items.Skip(index + 1).FirstOrDefault(IsPending);
                        await ((ITriggerable)this).RunTriggersAfter(item, next, progress, source.Token);
                        previous = item;
                        ran++;
                    }
                    foreach (var condition in Conditions.ToList()) {
                        condition.SequenceBlockFinished();
                    }
                    foreach (var trigger in Triggers.ToList()) {
                        trigger.SequenceBlockFinished();
                    }
                    // A pass that ran nothing would loop forever without waiting.
                    if (ran == 0 || Conditions.Count == 0 || !CheckConditions(previous, null)) {
                        break;
                    }
                    foreach (var item in Items.ToList()) {
                        if (item.Status != SequenceEntityStatus.DISABLED) {
                            item.ResetProgress();
                        }
                    }
                } while (!source.Token.IsCancellationRequested);
            } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                // An interrupt ends the block without failing it.
            } finally {
                interruptSource = null;
                foreach (var condition in Conditions.ToList()) {
                    condition.SequenceBlockTeardown();
                }
                foreach (var trigger in Triggers.ToList()) {
                    trigger.SequenceBlockTeardown();
                }
            }
        }

        /// <summary>True for an item a pass still runs: neither disabled, finished nor skipped.</summary>
        private static bool IsPending(ISequenceItem item) =>
            item.Status != SequenceEntityStatus.DISABLED && item.Status != SequenceEntityStatus.FINISHED && item.Status != SequenceEntityStatus.SKIPPED;

        /// <summary>Puts the container and everything in it back to not yet run.</summary>
        public void ResetAll() => ResetProgress();

        /// <summary>Puts the container, its items, conditions and triggers back to not yet run, nested loops' counts too.</summary>
        public override void ResetProgress() {
            base.ResetProgress();
            foreach (var item in Items.ToList()) {
                if (item.Status != SequenceEntityStatus.DISABLED) {
                    item.ResetProgress();
                }
            }
            foreach (var condition in Conditions.ToList()) {
                condition.ResetProgress();
            }
            foreach (var trigger in Triggers.ToList()) {
                if (trigger.Status != SequenceEntityStatus.DISABLED) {
                    trigger.ResetProgress();
                }
            }
        }

        public override TimeSpan GetEstimatedDuration() =>
            Items.Aggregate(TimeSpan.Zero, (sum, item) => sum + item.GetEstimatedDuration());

        public override object Clone() {
            var clone = new SequentialContainer();
            clone.CopyMetaData(this);
            foreach (var item in Items) {
                clone.Add((ISequenceItem)item.Clone());
            }
            foreach (var condition in Conditions) {
                clone.Add((ISequenceCondition)condition.Clone());
            }
            foreach (var trigger in Triggers) {
                clone.Add((ISequenceTrigger)trigger.Clone());
            }
            return clone;
        }
    }
}

namespace NINA.Sequencer.Conditions {
    using NINA.Sequencer.Container;
    using NINA.Sequencer.SequenceItem;

    /// <summary>A container that holds conditions.</summary>
    public partial interface IConditionable {
        IList<ISequenceCondition> Conditions { get; }
        IList<ISequenceCondition> GetConditionsSnapshot();
        void Add(ISequenceCondition condition);
        bool Remove(ISequenceCondition condition);
    }

    /// <summary>A loop condition of a container.</summary>
    public partial interface ISequenceCondition : ISequenceEntity, INotifyPropertyChanged {
        string Name { get; set; }
        SequenceEntityStatus Status { get; set; }
        ISequenceContainer Parent { get; }
        void AttachNewParent(ISequenceContainer newParent);
        bool Check(ISequenceItem previousItem, ISequenceItem nextItem);
        void ResetProgress();
        void SequenceBlockInitialize();
        void SequenceBlockStarted();
        void SequenceBlockFinished();
        void SequenceBlockTeardown();
        object Clone();
    }

    /// <summary>Base of the plug-in's conditions.</summary>
    public abstract partial class SequenceCondition : SequenceEntity, ISequenceCondition {
        protected SequenceCondition() { }

        protected SequenceCondition(SequenceCondition copyMe) => CopyMetaData(copyMe);

        public abstract bool Check(ISequenceItem previousItem, ISequenceItem nextItem);

        public virtual void ResetProgress() { }
    }
}

namespace NINA.Sequencer.Trigger {
    using NINA.Sequencer.Container;
    using NINA.Sequencer.SequenceItem;

    /// <summary>Something a container runs between its items.</summary>
    public partial interface ISequenceTrigger : ISequenceEntity, INotifyPropertyChanged {
        string Name { get; set; }
        SequenceEntityStatus Status { get; set; }
        ISequenceContainer Parent { get; }
        void AttachNewParent(ISequenceContainer newParent);
        bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem);
        bool ShouldTriggerAfter(ISequenceItem previousItem, ISequenceItem nextItem);
        Task Run(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token);
        void ResetProgress();
        void SequenceBlockInitialize();
        void SequenceBlockStarted();
        void SequenceBlockFinished();
        void SequenceBlockTeardown();
        object Clone();
    }

    /// <summary>Base of the plug-in's triggers: Run sets the status around Execute.</summary>
    public abstract partial class SequenceTrigger : SequenceEntity, ISequenceTrigger {
        protected SequenceTrigger() { }

        protected SequenceTrigger(SequenceTrigger copyMe) => CopyMetaData(copyMe);

        public SequentialContainer TriggerRunner { get; protected set; } = new SequentialContainer();

        public abstract Task Execute(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token);

        public abstract bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem);

        public virtual bool ShouldTriggerAfter(ISequenceItem previousItem, ISequenceItem nextItem) => false;

        /// <summary>Puts the trigger and its instructions back to not yet run.</summary>
        public virtual void ResetProgress() {
            Status = SequenceEntityStatus.CREATED;
            TriggerRunner?.ResetProgress();
        }

        public virtual async Task Run(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token) {
            Status = SequenceEntityStatus.RUNNING;
            try {
                await Execute(context, progress, token);
                Status = SequenceEntityStatus.FINISHED;
            } catch (OperationCanceledException) {
                Status = SequenceEntityStatus.CREATED;
                throw;
            } catch (Exception exception) {
                Status = SequenceEntityStatus.FAILED;
                NINA.Core.Utility.Logger.Error($"{Name}: {exception.Message}");
            }
        }
    }

    /// <summary>The host's meridian flip trigger.</summary>
    public partial interface IMeridianFlipTrigger : ISequenceTrigger {
    }

    /// <summary>A container whose triggers can be asked to run.</summary>
    public partial interface ITriggerable {
        IList<ISequenceTrigger> GetTriggersSnapshot();
        void Add(ISequenceTrigger trigger);
        bool Remove(ISequenceTrigger trigger);
        Task RunTriggers(ISequenceItem previousItem, ISequenceItem nextItem, IProgress<ApplicationStatus> progress, CancellationToken token);
        Task RunTriggersAfter(ISequenceItem previousItem, ISequenceItem nextItem, IProgress<ApplicationStatus> progress, CancellationToken token);
    }
}

namespace NINA.Sequencer.Validations {
    /// <summary>An entity that reports what keeps it from running.</summary>
    public partial interface IValidatable {
        IList<string> Issues { get; }
        bool Validate();
    }
}

namespace NINA.Sequencer.Utility.DateTimeProvider {
    /// <summary>A source of the time of day a time condition or wait holds to.</summary>
    public partial interface IDateTimeProvider {
        string Name { get; }
        DateTime GetDateTime(object context);
    }

    /// <summary>The plain clock time provider.</summary>
    public partial class TimeProvider : IDateTimeProvider {
        public string Name => "Time";
        public DateTime GetDateTime(object context) => DateTime.Now;
    }
}

namespace NINA.Sequencer.DragDrop {
    using NINA.Sequencer.Container;

    /// <summary>An entity that sits in the sequence tree under a parent.</summary>
    public partial interface IDroppable {
        ISequenceContainer Parent { get; }
    }
}

namespace NINA.Sequencer {
    using NINA.Sequencer.Container;
    using NINA.Sequencer.DragDrop;

    /// <summary>What items, conditions and triggers share.</summary>
    public partial interface ISequenceEntity : IDroppable {
        string Name { get; set; }
        SequenceEntityStatus Status { get; set; }
        new ISequenceContainer Parent { get; }
    }
}
