/*
 * Tree node for the navigation pane. A node with entries in Children counts as a group, and
 * ToString returns the title, translated when English is active, so text-only displays show the
 * localized title.
 */
using System.Collections.Generic;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models
{
    public sealed class NavNode
    {
        public string Title
        {
            get;
            set;
        }

        public string Key
        {
            get;
            set;
        }

        public string Icon
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty list, so a new node is a leaf until children are added.
        /// </summary>
        public List<NavNode> Children
        {
            get;
            set;
        } = new();

        public bool IsGroup => Children.Count > 0;

        public bool IsSelected
        {
            get;
            set;
        }

        // Hiển thị tiêu đề (đã dịch khi tiếng Anh) thay vì tên kiểu.
        public override string ToString() => LanguageManager.IsEnglish
            ? LanguageManager.Translate(Title ?? "", true)
            : Title ?? "";
    }
}
