using System;
using System.Threading;

namespace ArcShared.ArcCfg
{
    /// <summary>
    /// A user's DX settings. Filter, Mode, Output and BeaconOutput decide which live spots are
    /// delivered; each change of one of them starts a new delivery revision. A delivery that read
    /// the revision before the change is dropped by WithCurrentDelivery, so spot windows kept for an
    /// old revision never apply to the new settings.
    /// </summary>
    public class DxCfg
    {
        private readonly object _deliveryGate = new object();
        private int _deliveryRevision;
        private string _filter = string.Empty;
        private DxModeType _mode = DxModeType.Filter;
        private OutputType _output = OutputType.On;
        private bool _beaconOutput = true;

        /// <summary>
        /// The prepared DX filter expression; empty means no filter.
        /// </summary>
        public string Filter
        {
            get { return _filter; }
            set
            {
                lock (_deliveryGate)
                {
                    if (_filter == value) return;
                    _filter = value;
                    _deliveryRevision++;
                }
            }
        }

        public DxModeType Mode
        {
            get { return _mode; }
            set
            {
                lock (_deliveryGate)
                {
                    if (_mode == value) return;
                    _mode = value;
                    _deliveryRevision++;
                }
            }
        }

        public OutputType Output
        {
            get { return _output; }
            set
            {
                lock (_deliveryGate)
                {
                    if (_output == value) return;
                    _output = value;
                    _deliveryRevision++;
                }
            }
        }

        /// <summary>
        /// Live beacon spots are delivered only while this is on.
        /// </summary>
        public bool BeaconOutput
        {
            get { return _beaconOutput; }
            set
            {
                lock (_deliveryGate)
                {
                    if (_beaconOutput == value) return;
                    _beaconOutput = value;
                    _deliveryRevision++;
                }
            }
        }

        /// <summary>
        /// Number of spots SHOW/DX lists when no count is given.
        /// </summary>
        public int NmbrSpots { get; set; } = 20;

        public CommentExtCfg CommentExt { get; set; } = new CommentExtCfg();

        public NeedsCfg Needs { get; set; } = new NeedsCfg();

        /// <summary>
        /// The revision of the delivery settings as they are now.
        /// </summary>
        public int GetDeliveryRevision()
        {
            return Volatile.Read(ref _deliveryRevision);
        }

        /// <summary>
        /// Runs the delivery only when no delivery setting changed since the revision was read.
        /// Deliveries for this configuration run one at a time, and a setting change waits until
        /// a running delivery has finished.
        /// </summary>
        public void WithCurrentDelivery(int revision, Action delivery)
        {
            if (delivery == null) throw new ArgumentNullException(nameof(delivery));
            lock (_deliveryGate)
            {
                if (revision != _deliveryRevision) return;
                delivery();
            }
        }
    }
}
