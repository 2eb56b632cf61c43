using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ApaCtlLib
{
    /// <summary>
    /// Edits the system hosts file in place; every write needs rights that
    /// GrantCurrentUserWriteAccess tries to obtain first and takes back after.
    /// </summary>
    public class HostsManager : IHostsManager
    {
        private const string HostsFilePath = @"C:\Windows\System32\drivers\etc\hosts";
        private const string TempHostsFilePath = @"C:\Windows\System32\drivers\etc\hosts.tmp";
        
        /// <summary>
        /// 为Hosts文件添加新的域名解析
        /// </summary>
        /// <param name="ipAddress">IP地址</param>
        /// <param name="domain">域名</param>
        /// <param name="comment">注释（可选）</param>
        /// <returns>是否成功</returns>
        public bool AddEntry(string ipAddress, string domain, string comment = null)
        {
            try
            {
                // 验证参数
                if (string.IsNullOrWhiteSpace(ipAddress) || string.IsNullOrWhiteSpace(domain))
                    return false;

                // 读取现有条目
                var entries = ReadAllEntries();
                
                // 检查是否已存在相同的域名
                if (entries.Any(e => e.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)))
                {
                    // 域名已存在，直接返回
                    return false;
                }
                
                // 准备新条目行
                string newLine = $"{ipAddress}\t{domain}";
                // An inline comment is written after a hash, which ReadAllEntries parses back into
                // Comment.
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    newLine += $" # {comment}";
                }

                // 确保有写入权限
                GrantCurrentUserWriteAccess();
                try
                {
                    // 写入文件
                    File.AppendAllText(HostsFilePath, Environment.NewLine + newLine, Encoding.UTF8);
                }
                finally
                {
                    GrantCurrentUserWriteAccess(false);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加 hosts 条目失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 添加主机条目（多个域名）
        /// </summary>
        public bool AddEntry(string ipAddress, string[] domains)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ipAddress))
                    return false;

                var entries = ReadAllEntries();

                // Permission is granted once before the loop, even if every domain is later
                // skipped, and taken back after it.
                GrantCurrentUserWriteAccess();
                try
                {
                    foreach (var domain in domains)
                    {
                        if (string.IsNullOrWhiteSpace(domain))
                            continue;
                        // 检查是否已存在相同的域名
                        if (entries.Any(e => e.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        string newLine = $"{ipAddress}\t{domain}";
                        // Added to the in-memory list so a duplicate later in the same array is
                        // skipped.
                        entries.Add(new HostsEntry
                        {
                            IPAddress = ipAddress,
                            Domain = domain,
                            RawLine = newLine
                        });

                        // 写入文件
                        File.AppendAllText(HostsFilePath, Environment.NewLine + newLine, Encoding.UTF8);
                    }
                }
                finally
                {
                    GrantCurrentUserWriteAccess(false);
                }
                // True even when nothing was written, e.g. all domains already present.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"添加 hosts 条目失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 从Hosts文件移除指定域名
        /// </summary>
        /// <param name="domains">要移除的域名</param>
        /// <returns>是否成功</returns>
        public bool RemoveEntry(params string[] domains)
        {
            try
            {
                // 读取所有条目
                var entries = ReadAllEntries().Where(e => !domains.Any(d => string.Equals(e.Domain, d, StringComparison.OrdinalIgnoreCase))).ToList();
                
                // 确保有写入权限
                GrantCurrentUserWriteAccess();
                try
                {
                    // Rewrites the file from its own lines, so only the removed hostnames go.
                    WriteAllEntries(entries);
                }
                finally
                {
                    GrantCurrentUserWriteAccess(false);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"删除 hosts 条目失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 读取Hosts文件中的所有条目
        /// </summary>
        /// <returns>Hosts条目列表</returns>
        public List<HostsEntry> ReadAllEntries()
        {
            var entries = new List<HostsEntry>();
            
            try
            {
                // A missing or unreadable file throws, so RemoveEntry never rewrites it from an
                // empty list.
                var lines = File.ReadAllLines(HostsFilePath, Encoding.UTF8);
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    
                    // 跳过空行和注释
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;
                    
                    // 解析有效行
                    var parts = trimmedLine.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        var ipAddress = parts[0];
                        
                        // 检查是否有行内注释
                        var comment = trimmedLine.Contains("#") ? 
                            trimmedLine.Substring(trimmedLine.IndexOf("#") + 1).Trim() : null;
                        
                        // Every hostname on the line is an entry of its own; RawLine keeps the
                        // untrimmed text, which WriteAllEntries matches to find the line again.
                        foreach (var domain in parts.Skip(1))
                        {
                            entries.Add(new HostsEntry
                            {
                                IPAddress = ipAddress,
                                Domain = domain,
                                Comment = comment,
                                RawLine = line
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"读取 hosts 文件失败: {ex.Message}");
                throw;
            }
            
            return entries;
        }

        /// <summary>
        /// 将所有Hosts条目写入Hosts文件
        /// </summary>
        /// <param name="entries">要写入的Hosts条目, read from the file by ReadAllEntries</param>
        private void WriteAllEntries(List<HostsEntry> entries)
        {
            try
            {
                var lines = File.ReadAllLines(HostsFilePath, Encoding.UTF8);
                // 创建临时文件
                using (var writer = new StreamWriter(TempHostsFilePath, false, Encoding.UTF8))
                {
                    // 先写入默认的localhost条目
                    writer.WriteLine("# localhost name resolution is handled within DNS itself.");
                    // Written unconditionally, and localhost entries from the list are skipped
                    // below, so these never repeat.
                    writer.WriteLine("127.0.0.1\tlocalhost");
                    writer.WriteLine("::1\tlocalhost");

                    // 写入其他行: blank lines and comments stay as they are (but for the comment
                    // above), and each entry line keeps the hostnames still in the list
                    foreach (var rawLine in lines)
                    {
                        var trimmedLine = rawLine.Trim();
                        if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                        {
                            if (trimmedLine != "# localhost name resolution is handled within DNS itself.")
                                writer.WriteLine(rawLine);
                            continue;
                        }
                        // 跳过localhost条目
                        var kept = entries.Where(e => e.RawLine == rawLine && !e.Domain.Equals("localhost", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (kept.Count == 0)
                            continue;
                        
                        string line = $"{kept[0].IPAddress}\t{string.Join(" ", kept.Select(e => e.Domain).Distinct())}";
                        if (!string.IsNullOrWhiteSpace(kept[0].Comment))
                        {
                            line += $" # {kept[0].Comment}";
                        }
                        writer.WriteLine(line);
                    }
                }
                
                // 替换原文件
                File.Delete(HostsFilePath);
                // Delete-then-move leaves no hosts file if Move fails; File.Move cannot overwrite
                // an existing target on this framework.
                File.Move(TempHostsFilePath, HostsFilePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"写入 hosts 文件失败: {ex.Message}");
                // Rethrown so RemoveEntry reports failure.
                throw;
            }
        }

        /// <summary>
        /// 授予当前用户对Hosts文件的写入权限; with grant false it takes the rule back
        /// </summary>
        private void GrantCurrentUserWriteAccess(bool grant = true)
        {
            try
            {
                var fileInfo = new FileInfo(HostsFilePath);
                var fileSecurity = fileInfo.GetAccessControl();
                
                var identity = WindowsIdentity.GetCurrent().User;
                // The explicit Allow Modify rule is held for one write only: every caller takes it
                // back once the file is written, so no later unelevated process can edit hosts.
                var rule = new FileSystemAccessRule(identity, 
                    FileSystemRights.Modify, 
                    InheritanceFlags.None, 
                    PropagationFlags.None, 
                    AccessControlType.Allow);
                if (grant)
                    fileSecurity.AddAccessRule(rule);
                else
                    fileSecurity.RemoveAccessRuleSpecific(rule);
                
                // Needs administrator rights itself, so an unelevated caller throws here and the
                // caller returns false.
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置文件权限失败: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Hosts文件条目模型
    /// </summary>
    public class HostsEntry
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string IPAddress { get; set; }
        
        /// <summary>
        /// 域名
        /// </summary>
        public string Domain { get; set; }
        
        /// <summary>
        /// 注释
        /// </summary>
        public string Comment { get; set; }
        
        /// <summary>
        /// 原始行文本
        /// </summary>
        public string RawLine { get; set; }
    }

    
//===============
    public interface IHostsManager
    {
        bool AddEntry(string ipAddress, string domain, string comment = null);
        bool AddEntry(string ipAddress, string[] domains);
        bool RemoveEntry(params string[] domains);
    }
}
