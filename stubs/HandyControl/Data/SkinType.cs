// Stand-in for HandyControl's skin names.
namespace HandyControl.Data
{
    public enum SkinType
    {
        Default,
        Dark,
    }
}
