using System;
using SQLite;

namespace LorreDor.Model.DB
{
    /// <summary>
    /// Base of every stored row. Tables and columns carry the class and property names, which the
    /// raw SQL of FinrendaLinDatabase relies on.
    /// </summary>
    public class EntityWithId
    {
        [PrimaryKey]
        public Guid? Id { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? ChangedDate { get; set; }
    }
}
