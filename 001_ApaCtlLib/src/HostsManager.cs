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
    /// GrantCurrentUserWriteAccess tries to obtain first.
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

                // 写入文件
                File.AppendAllText(HostsFilePath, Environment.NewLine + newLine, Encoding.UTF8);
                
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
                // skipped.
                GrantCurrentUserWriteAccess();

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
                
                // Rewrites the whole file, so blank lines, standalone comments and extra hosts on
                // a line are lost.
                WriteAllEntries(entries);
                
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
                // A missing or unreadable file yields an empty list, so a later WriteAllEntries
                // would leave only the localhost lines.
                var lines = File.ReadAllLines(HostsFilePath, Encoding.UTF8);
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    
                    // 跳过空行和注释
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;
                    
                    // 解析有效行
                    var parts = trimmedLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        var ipAddress = parts[0];
                        // Further hostnames on the same line are ignored.
                        var domain = parts[1];
                        
                        // 检查是否有行内注释
                        var comment = trimmedLine.Contains("#") ? 
                            trimmedLine.Substring(trimmedLine.IndexOf("#") + 1).Trim() : null;
                        
                        // RawLine keeps the untrimmed text, but WriteAllEntries rebuilds lines
                        // from the fields instead.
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
            catch (Exception ex)
            {
                Console.WriteLine($"读取 hosts 文件失败: {ex.Message}");
            }
            
            return entries;
        }

        /// <summary>
        /// 将所有Hosts条目写入Hosts文件
        /// </summary>
        /// <param name="entries">要写入的Hosts条目</param>
        private void WriteAllEntries(List<HostsEntry> entries)
        {
            try
            {
                // 创建临时文件
                using (var writer = new StreamWriter(TempHostsFilePath, false, Encoding.UTF8))
                {
                    // 先写入默认的localhost条目
                    writer.WriteLine("# localhost name resolution is handled within DNS itself.");
                    // Written unconditionally, and localhost entries from the list are skipped
                    // below, so these never repeat.
                    writer.WriteLine("127.0.0.1\tlocalhost");
                    writer.WriteLine("::1\tlocalhost");

                    // 写入其他条目
                    foreach (var entry in entries)
                    {
                        // 跳过localhost条目
                        if (entry.Domain.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                            continue;
                        
                        string line = $"{entry.IPAddress}\t{entry.Domain}";
                        if (!string.IsNullOrWhiteSpace(entry.Comment))
                        {
                            line += $" # {entry.Comment}";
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
        /// 授予当前用户对Hosts文件的写入权限
        /// </summary>
        private void GrantCurrentUserWriteAccess()
        {
            try
            {
                var fileInfo = new FileInfo(HostsFilePath);
                var fileSecurity = fileInfo.GetAccessControl();
                
                var identity = WindowsIdentity.GetCurrent().User;
                // Adds an explicit Allow Modify rule each call; it persists on the file after the
                // process ends.
                fileSecurity.AddAccessRule(new FileSystemAccessRule(identity, 
                    FileSystemRights.Modify, 
                    InheritanceFlags.None, 
                    PropagationFlags.None, 
                    AccessControlType.Allow));
                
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
