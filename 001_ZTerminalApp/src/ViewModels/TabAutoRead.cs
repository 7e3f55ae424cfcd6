namespace ZTerminal.App.ViewModels;

//Runs the read once, only when it can be used and nothing has been read yet.
public static class TabAutoRead
{
    public static void Once(bool canUse, bool isEmpty, Action read)
    {
        // A null read is treated like an unusable tab: nothing runs.
        if (!canUse || !isEmpty || read is null)
            return;
        read();
    }
}
