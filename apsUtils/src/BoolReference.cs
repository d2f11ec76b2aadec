namespace apsUtils
{
    /// <summary>
    /// A bool shared by reference between a CloseableTabItem and its owner. A plain bool converts
    /// to a new reference holding it.
    /// </summary>
    public class BoolReference
    {
        public bool value;

        public static implicit operator BoolReference(bool value)
        {
            return new BoolReference { value = value };
        }
    }
}
