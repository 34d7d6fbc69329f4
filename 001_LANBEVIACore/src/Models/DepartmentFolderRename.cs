using System;

namespace LANBEVIA.Core.Models
{
    /// <summary>
    /// Id and CreatedAt default to a fresh Guid and the current UTC time when an initializer leaves
    /// them unset; copies made with "with" keep them.
    /// </summary>
    public sealed record DepartmentFolderRename
    {
        /// <summary>
        /// DepartmentFolderRename 的唯一识别码
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        /// <summary>
        /// 原名称
        /// </summary>
        public string OldName { get; init; } = "";

        /// <summary>
        /// 新名称
        /// </summary>
        public string NewName { get; init; } = "";

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    }
}
