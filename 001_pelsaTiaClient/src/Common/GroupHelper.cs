/*
 * Persists terminal groups to servers.json in the application's base directory and rebuilds them
 * on load. Save writes one object: a hosts map from IP to MAC and remark, plus groups that list
 * only IPs in their assigned order. Load reads that layout or an older array of groups with
 * parallel IP, MAC and remark lists, merging the older lists into the same hosts map so both
 * layouts go through ApplyGroup. The group named 所有电脑 is never created from the file: it must
 * already be in the collection. Its saved IPs add offline placeholders for devices that are not
 * found.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using pelsaTia.Client.Core;

namespace pelsaTia.Client.Common
{
    /// <summary>
    /// 终端分组本地存储（分组结构 JSON 格式，按 IP 关联 MAC/备注）
    /// </summary>
    public static class GroupHelper
    {
        private static string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.json");

        /// <summary>
        /// Both lookups return null when the map is absent or has no entry for the IP.
        /// </summary>
        private static string? RemarkOf(Dictionary<string, HostInfo>? hosts, string ip)
            => hosts != null && hosts.TryGetValue(ip, out var h) ? h.remark : null;
        private static string? MacOf(Dictionary<string, HostInfo>? hosts, string ip)
            => hosts != null && hosts.TryGetValue(ip, out var h) ? h.mac : null;

        private sealed class HostInfo
        {
            public string? mac { get; set; }
            public string? remark { get; set; }
        }

        private sealed class RootDto
        {
            public Dictionary<string, HostInfo> hosts { get; set; } = new();
            public List<GroupDto> groups { get; set; } = new();
        }

        private sealed class GroupDto
        {
            public string? Id { get; set; }
            public string? GroupName { get; set; }
            public List<string> listIp { get; set; } = new();
        }

        /// <summary>
        /// Shape of the older file: entries at the same index in listIp, listMac and listRemark
        /// belong to one host, and the MAC and remark lists may be shorter than listIp.
        /// </summary>
        private sealed class OldGroup
        {
            public string? Id { get; set; }
            public string? GroupName { get; set; }
            public List<string> listIp { get; set; } = new();
            public List<string?> listMac { get; set; } = new();
            public List<string?> listRemark { get; set; } = new();
        }

        private static void ApplyGroup(ObservableCollection<ServerGroup> obsServerGroup, ServerGroup group,
            List<string> listIp, Dictionary<string, HostInfo>? hosts, bool isAll,
            Func<string, ServerInfo?> findDevice)
        {
            for (int i = 0; i < listIp.Count; i++)
            {
                string ip = listIp[i];
                string? remark = RemarkOf(hosts, ip);
                // The MAC is only needed to build offline placeholders in the all-computers group,
                // so other groups skip the lookup.
                string mac = isAll ? (MacOf(hosts, ip) ?? "") : null!;

                //将IP存入分组的指定顺序列表
                group.AddAssignedIp(ip);

                // In the all-computers group every saved IP appears, either as a found device or
                // as an offline placeholder; found devices are not added to Devices here, only
                // given the saved remark.
                if (isAll)
                {
                    var found = findDevice(ip);
                    if (found == null)
                        group.Devices.Add(new ServerInfo { Ip = ip, Mac = mac, IsOnline = false, Remark = remark });
                    else if (!string.IsNullOrEmpty(remark))
                        found.Remark = remark;   // 已发现（在线）的设备也要带上保存的备注
                }
                else
                {
                    // Other groups hold only devices that findDevice resolves, but an unresolved
                    // IP still stays in the assigned order above, so it is written back on the
                    // next Save.
                    var existing = findDevice(ip);
                    if (existing != null)
                    {
                        if (!string.IsNullOrEmpty(remark))
                            existing.Remark = remark;
                        group.Devices.Add(existing);
                    }
                }
            }
        }

        /// <summary>
        /// 从 JSON 文件加载分组数据，并恢复分组中的设备
        /// </summary>
        public static void Load(ObservableCollection<ServerGroup> obsServerGroup,
                                 Func<string, ServerInfo?> findDevice)
        {
            try
            {
                if (!File.Exists(FilePath)) return;

                var json = File.ReadAllText(FilePath);

                // A leading brace marks the current object layout; anything else is parsed as the
                // older array of groups.
                if (json.TrimStart().StartsWith("{"))
                {
                    var root = JsonConvert.DeserializeObject<RootDto>(json);
                    if (root?.groups == null) return;

                    foreach (GroupDto dto in root.groups)
                    {
                        if (dto.GroupName == "所有电脑")
                        {
                            // Groups are handled in file order, and new ones are appended after
                            // any groups already in the collection.
                            var all = obsServerGroup.FirstOrDefault(x => x.GroupName == "所有电脑");
                            if (all != null && dto.listIp != null)
                                ApplyGroup(obsServerGroup, all, dto.listIp, root.hosts, true, findDevice);
                            continue;
                        }

                        var group = new ServerGroup { Id = dto.Id, GroupName = dto.GroupName };
                        if (dto.listIp != null)
                            ApplyGroup(obsServerGroup, group, dto.listIp, root.hosts, false, findDevice);
                        obsServerGroup.Add(group);
                    }
                }
                else
                {
                    var list = JsonConvert.DeserializeObject<List<OldGroup>>(json);
                    if (list == null) return;

                    // 从所有终端合建 hosts 映射
                    var hosts = new Dictionary<string, HostInfo>();
                    foreach (var og in list)
                    {
                        int count = og.listIp?.Count ?? 0;
                        for (int idx = 0; idx < count; idx++)
                        {
                            string ip = og.listIp![idx];
                            string? mac = og.listMac != null && idx < og.listMac.Count ? og.listMac[idx] : null;
                            string? remark = og.listRemark != null && idx < og.listRemark.Count ? og.listRemark[idx] : null;

                            // 尚无记录或已有记录的 MAC 为空时才写入
                            if (!hosts.TryGetValue(ip, out var existing) ||
                                string.IsNullOrEmpty(existing.mac))
                            {
                                // Example: if one group lists an IP with an empty MAC and a later
                                // group lists it with a MAC, the later entry, remark included,
                                // replaces the first one; a first entry that has a MAC is kept.
                                hosts[ip] = new HostInfo { mac = mac, remark = remark };
                            }
                        }
                    }

                    // 遍历分组
                    foreach (var og in list)
                    {
                        if (og.GroupName == "所有电脑")
                        {
                            var all = obsServerGroup.FirstOrDefault(x => x.GroupName == "所有电脑");
                            if (all != null && og.listIp != null)
                                ApplyGroup(obsServerGroup, all, og.listIp, hosts, true, findDevice);
                            continue;
                        }

                        var group = new ServerGroup { Id = og.Id, GroupName = og.GroupName };
                        if (og.listIp != null)
                            ApplyGroup(obsServerGroup, group, og.listIp, hosts, false, findDevice);
                        obsServerGroup.Add(group);
                    }
                }
            }
            catch
            {
                // 读不出的分组文件先另存一份，免得之后的保存把其中的分组覆盖掉
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
                // Groups added before the failure stay in the collection.
                HandyControl.Controls.Growl.ErrorGlobal("分组文件读取失败，原文件已另存为 servers.json.bak");
            }
        }

        /// <summary>
        /// 将当前分组结构保存到 JSON 文件（Mac/备注只在主机级保存一次）
        /// </summary>
        public static void Save(IEnumerable<ServerGroup> groups)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // Whatever layout was loaded, saving always writes the object layout, so an older
                // file is converted the first time groups are saved.
                var root = new RootDto();
                foreach (ServerGroup g in groups)
                {
                    var dto = new GroupDto
                    {
                        Id = g.Id,
                        GroupName = g.GroupName
                    };
                    //按分组指定顺序保存
                    foreach (string ip in g.AssignedIpOrder)
                        dto.listIp.Add(ip);

                    root.groups.Add(dto);

                    foreach (var d in g.Devices)
                    {
                        // A device that is in several groups is written once per group, and the
                        // last write wins; a null MAC is stored as empty.
                        root.hosts[d.Ip] = new HostInfo { mac = d.Mac ?? "", remark = d.Remark };
                    }
                }

                var json = JsonConvert.SerializeObject(root, Formatting.Indented);
                // The whole file is replaced on each save.
                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                // Errors are shown rather than thrown, so callers get no signal that a save
                // failed.
                HandyControl.Controls.Growl.ErrorGlobal("分组保存失败：" + ex.Message);
            }
        }
    }
}
