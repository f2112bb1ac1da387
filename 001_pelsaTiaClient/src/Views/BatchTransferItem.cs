/*
 * Holds one row of a batch transfer for WPF binding: an address, a progress value, a status text
 * and the brush that colors it. Each setter raises a change notification, so the bound view
 * refreshes.
 */
using GalaSoft.MvvmLight;
using System.Windows.Media;

namespace pelsaTia.Client.Views
{
    public class BatchTransferItem : ViewModelBase
    {
        private string _ipAddress;
        private double _progress;
        /// <summary>
        /// New rows start in the waiting state with a blue brush until a caller sets the status and
        /// brush.
        /// </summary>
        private string _status = "等待中";
        private Brush _statusBrush = Brushes.DodgerBlue;

        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; RaisePropertyChanged(() => IpAddress); }
        }

        public double Progress
        {
            get { return _progress; }
            set { _progress = value; RaisePropertyChanged(() => Progress); }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; RaisePropertyChanged(() => Status); }
        }

        public Brush StatusBrush
        {
            get { return _statusBrush; }
            set { _statusBrush = value; RaisePropertyChanged(() => StatusBrush); }
        }
    }
}
