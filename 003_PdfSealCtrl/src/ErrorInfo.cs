/// <summary>
/// Pairs a numeric error code with its readable message for lookup in Global.ErrInfoTable.
/// </summary>
class ErrorInfo
{
    private int errorNo;
    private string errorMsg;
    public int ErrorNo {
        get { return errorNo; }
        set { errorNo = value; }
    }

    public string ErrorMsg {
        get { return errorMsg; }
        set { errorMsg = value; } 
    }

    public ErrorInfo(int errorNo , string errorMsg)
    {
        this.errorNo = errorNo;
        this.errorMsg = errorMsg;
    }
}
