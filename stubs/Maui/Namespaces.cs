// Stand-in: namespaces of MAUI and CommunityToolkit.Maui that PocketTime imports but uses nothing from. One real type name
// each, without members, only so that the namespace exists.
namespace Microsoft.Maui.Layouts { public enum FlexDirection { Row, RowReverse, Column, ColumnReverse } }
namespace Microsoft.Maui.Controls.StyleSheets { public sealed class StyleSheet { } }
namespace CommunityToolkit.Maui.Core.Primitives { public enum MediaElementState { None } }
namespace CommunityToolkit.Maui.Extensions { public static class ColorAnimationExtensions { } }
namespace CommunityToolkit.Maui.Behaviors { public class EventToCommandBehavior { } }
namespace CommunityToolkit.Maui.Layouts { public class UniformItemsLayout { } }
namespace Microsoft.Maui.Controls.PlatformConfiguration { public sealed class Android { } }
