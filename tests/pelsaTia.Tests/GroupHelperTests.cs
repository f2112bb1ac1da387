/*
 * Tests that GroupHelper.Save and GroupHelper.Load carry device groups through servers.json in the
 * test base directory. Each test loads through a helper that starts from one 所有电脑 group and passes
 * a lookup that finds a device there by IP. The assertions therefore check that the saved 所有电脑
 * merges into that existing group rather than being added. They also check that other groups hold
 * the same device objects rather than copies.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using pelsaTia.Client.Common;
using pelsaTia.Client.Core;
using Xunit;

namespace pelsaTia.Tests
{
    public class GroupHelperTests : IDisposable
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json");

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it, so no servers.json
        /// carries over to the next test.
        /// </summary>
        public void Dispose() => File.Delete(FilePath);

        // 与 vmMain.Init 相同：先建"所有电脑"，Load 在其中按 IP 查找设备
        private static ObservableCollection<ServerGroup> Load()
        {
            var groups = new ObservableCollection<ServerGroup>();
            var all = new ServerGroup { GroupName = "所有电脑" };
            groups.Add(all);
            GroupHelper.Load(groups, ip => all.Devices.FirstOrDefault(d => d.Ip == ip));
            return groups;
        }

        [Fact]
        public void SaveThenLoadKeepsGroupsOrderMacAndRemark()
        {
            var all = new ServerGroup { GroupName = "所有电脑" };
            var a = new ServerInfo { Ip = "127.0.0.11", Mac = "00-11-22-33-44-55", Remark = "前台" };
            var b = new ServerInfo { Ip = "127.0.0.12", Mac = "00-11-22-33-44-66" };
            foreach (var s in new[] { a, b }) { all.Devices.Add(s); all.AddAssignedIp(s.Ip); }
            var office = new ServerGroup { Id = "g1", GroupName = "办公室" };
            office.Devices.Add(a); office.AddAssignedIp(a.Ip);
            office.Devices.Insert(0, b); office.InsertAssignedIp(0, b.Ip);
            GroupHelper.Save(new[] { all, office });

            var groups = Load();
            Assert.Equal(new[] { "所有电脑", "办公室" }, groups.Select(g => g.GroupName));
            var loadedAll = groups[0];
            Assert.Equal(new[] { "127.0.0.11", "127.0.0.12" }, loadedAll.Devices.Select(d => d.Ip));
            Assert.Equal("00-11-22-33-44-55", loadedAll.Devices[0].Mac);
            Assert.Equal("前台", loadedAll.Devices[0].Remark);
            Assert.False(loadedAll.Devices[0].IsOnline);
            var loadedOffice = groups[1];
            Assert.Equal("g1", loadedOffice.Id);
            Assert.Equal(new[] { "127.0.0.12", "127.0.0.11" }, loadedOffice.AssignedIpOrder);
            // 其他分组里是"所有电脑"中的同一对象
            Assert.Same(loadedAll.Devices[1], loadedOffice.Devices[0]);
        }

        [Fact]
        public void LoadGivesSavedRemarkToDeviceAlreadyListed()
        {
            var saved = new ServerGroup { GroupName = "所有电脑" };
            saved.Devices.Add(new ServerInfo { Ip = "127.0.0.13", Remark = "前台" }); saved.AddAssignedIp("127.0.0.13");
            GroupHelper.Save(new[] { saved });

            // 设备在加载前已被发现（在线），"所有电脑"里已有它
            var online = new ServerInfo { Ip = "127.0.0.13", IsOnline = true };
            var all = new ServerGroup { GroupName = "所有电脑" };
            all.Devices.Add(online);
            // Load must put the saved remark on the existing object rather than add a second
            // 127.0.0.13. Assert.Single checks the count and Assert.Same checks the identity.
            GroupHelper.Load(new ObservableCollection<ServerGroup> { all }, ip => all.Devices.FirstOrDefault(d => d.Ip == ip));
            Assert.Same(online, Assert.Single(all.Devices));
            Assert.Equal("前台", online.Remark);
        }

        [Fact]
        public void OldListFormatLoads()
        {
            // Each group stores parallel listIp, listMac and listRemark arrays matched by index.
            // The second group's nulls must not blank the MAC and remark read from 所有电脑, because
            // both groups end up holding the same object.
            File.WriteAllText(FilePath,
                "[{\"GroupName\":\"所有电脑\",\"listIp\":[\"127.0.0.21\"],\"listMac\":[\"AA-BB-CC-DD-EE-FF\"],\"listRemark\":[\"机房\"]}," +
                "{\"Id\":\"g2\",\"GroupName\":\"机房\",\"listIp\":[\"127.0.0.21\"],\"listMac\":[null],\"listRemark\":[null]}]");

            var groups = Load();
            Assert.Equal(2, groups.Count);
            var host = Assert.Single(groups[0].Devices);
            Assert.Equal("AA-BB-CC-DD-EE-FF", host.Mac);
            Assert.Equal("机房", host.Remark);
            Assert.Same(host, Assert.Single(groups[1].Devices));
        }
    }
}
