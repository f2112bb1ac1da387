using GalaSoft.MvvmLight;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 分组（树节点）。Devices 是当前显示的设备，AssignedIpOrder 是分组自己记下的 IP 顺序
    /// （GroupHelper 保存为 listIp），其中的主机不在线时也保留。
    /// </summary>
    public class ServerGroup : ObservableObject
    {
        public string Id { get; set; }

        private string _groupName;
        public string GroupName { get => _groupName; set => Set(ref _groupName, value); }

        public ObservableCollection<ServerInfo> Devices { get; } = new ObservableCollection<ServerInfo>();

        /// <summary>分组指定的 IP 顺序</summary>
        public List<string> AssignedIpOrder { get; } = new List<string>();

        /// <summary>分组包含的 IP（查找用）</summary>
        public HashSet<string> AssignedIps { get; } = new HashSet<string>();

        /// <summary>追加到末尾，已存在则不变</summary>
        public void AddAssignedIp(string ip)
        {
            if (AssignedIps.Add(ip))
                AssignedIpOrder.Add(ip);
        }

        public void RemoveAssignedIp(string ip)
        {
            if (AssignedIps.Remove(ip))
                AssignedIpOrder.Remove(ip);
        }

        /// <summary>插到 index 处（超出范围时放到末尾），已存在则先移除</summary>
        public void InsertAssignedIp(int index, string ip)
        {
            RemoveAssignedIp(ip);
            if (index < 0) index = 0;
            if (index > AssignedIpOrder.Count) index = AssignedIpOrder.Count;
            AssignedIpOrder.Insert(index, ip);
            AssignedIps.Add(ip);
        }

        /// <summary>把已有的 IP 移到 index 处</summary>
        public void ReorderAssignedIp(string ip, int index)
        {
            if (!AssignedIps.Contains(ip)) return;
            InsertAssignedIp(index, ip);
        }
    }
}
