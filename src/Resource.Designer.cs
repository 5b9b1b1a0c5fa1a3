namespace TelegramDownloader.Android;

public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
{
}
