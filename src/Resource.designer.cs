namespace D_Judge {
    /// <summary>
    /// An empty subclass that exposes the generated resource constants under the app's namespace.
    /// </summary>
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
        public Resource() {
        }
    }
}
