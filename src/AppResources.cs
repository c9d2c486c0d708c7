using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[DebuggerNonUserCode]
internal sealed class AppResources
{
  private static ResourceManager resourceMan;
  private static CultureInfo resourceCulture;

  internal AppResources()
  {
  }

  internal static ResourceManager GetResourceManager()
  {
    if (AppResources.resourceMan == null)
      AppResources.resourceMan = new ResourceManager("StudyServerConfig.Resources", typeof (AppResources).Assembly);
    return AppResources.resourceMan;
  }

  internal static CultureInfo GetResourceCulture()
  {
    return AppResources.resourceCulture;
  }

  internal static void SetResourceCulture(CultureInfo value)
  {
    AppResources.resourceCulture = value;
  }
}
