// Stand-in for Android.Content.Context.
namespace Android.Content
{
    public class Context
    {
        public virtual Context ApplicationContext => Android.App.Application.Context;
    }
}
