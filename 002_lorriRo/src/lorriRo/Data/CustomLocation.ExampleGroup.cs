namespace lorriRo.Data
{
    public partial class CustomLocation
    {
        public partial class Group
        {
            /// <summary>
            /// The name of the example group the menus never offer to rename or delete. Like the
            /// other named texts, it is a marker made from its key alone.
            /// </summary>
            public const string ExampleGroupName = nameof(ExampleGroupName);
        }
    }
}
