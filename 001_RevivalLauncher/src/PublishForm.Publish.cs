namespace RevivalLauncher;

internal sealed partial class PublishForm
{
    private Task Publish() => throw new NotImplementedException("issue 15");
}
