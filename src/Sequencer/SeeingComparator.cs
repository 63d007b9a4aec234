/*
 * Declares a comparison direction as an enum with two members, one testing at most and one testing
 * at least.
 */
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.WPF.Base.Mediator;
using Newtonsoft.Json.Linq;
using System.ComponentModel.Composition;
using System.Windows;
using NINA.Core.Utility.Notification;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.ViewModel;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.Astrometry;
using NINA.Equipment.Equipment.MyRotator;
using NINA.Equipment.Model;
using NINA.Core.Locale;
using System.ComponentModel.Design;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Both members include equality, so a value exactly on the bound passes either way.
    /// </summary>
    public enum SeeingComparator {
        /// <summary>
        /// As member zero, this is the default for an uninitialized value of the type.
        /// </summary>
        LessThanOrEqual,
        GreaterThanOrEqual,
    }
}
