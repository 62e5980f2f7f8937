/*
 * Orders image list items newest first: comparing y's date against x's reverses the usual
 * ascending date order.
 */
using System.Collections.Generic;
using LorreDor.Model.ListView;

namespace LorreDor.Helpers.CustomComparers
{
    /// <summary>
    /// Newest image first.
    /// </summary>
    public class SortImageListItemByDateDESC : IComparer<AssetImageListItem>
    {
        public int Compare(AssetImageListItem x, AssetImageListItem y)
        {
            return y.Date.CompareTo(x.Date);
        }
    }
}
