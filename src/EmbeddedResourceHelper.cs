/*
 * Looks up streams of resources embedded in the assembly, either by manifest name or by a name
 * suffix; callers get null when nothing matches and own any stream returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MyAPP
{
    /// <summary>嵌入资源：按逻辑名读取程序集内资源流。</summary>
    public static class EmbeddedResourceHelper
    {
        private static Assembly? _assembly;
        /// <summary>
        /// Lazily caches the assembly that contains this code.
        /// </summary>
        private static Assembly Assembly => _assembly ??= Assembly.GetExecutingAssembly();

        /// <summary>按逻辑名获取嵌入资源流；未找到时尝试带程序集名前缀的清单名。</summary>
        public static Stream? GetStream(string logicalName)
        {
            if (string.IsNullOrEmpty(logicalName)) return null;
            var stream = Assembly.GetManifestResourceStream(logicalName);
            if (stream != null) return stream;
            var ns = Assembly.GetName().Name;
            if (ns != null)
                stream = Assembly.GetManifestResourceStream(ns + "." + logicalName.Replace("/", ".").Replace("\\", "."));
            return stream;
        }

        /// <summary>按资源名后缀查找并返回流。</summary>
        public static Stream? GetStreamByNameEndsWith(string nameEndsWith)
        {
            if (string.IsNullOrEmpty(nameEndsWith)) return null;
            // The executing assembly is searched first, then the entry assembly; the first
            // resource name ending with the suffix, ignoring case, is the one returned.
            foreach (var asm in new[] { Assembly, Assembly.GetEntryAssembly() })
            {
                if (asm == null) continue;
                var names = asm.GetManifestResourceNames();
                var match = names.FirstOrDefault(n => n.EndsWith(nameEndsWith, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return asm.GetManifestResourceStream(match);
            }
            return null;
        }
    }
}
