/*
 * A name and value pair as the settings list shows it.
 */
namespace LorreDor.Model.ListView
{
    public class SettingListItem
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public SettingListItem(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
