/*
 * Holds a display name and its value as a pair of strings.
 */
namespace BlueTooth1 {
    public class PickerItems {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
