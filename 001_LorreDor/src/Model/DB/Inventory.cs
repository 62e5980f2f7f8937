/*
 * An inventory row, with the id of its account in Account.
 */
using System;

namespace LorreDor.Model.DB
{
    public class Inventory : EntityWithId
    {
        public Guid Account { get; set; }
        public string Description { get; set; }
    }
}
