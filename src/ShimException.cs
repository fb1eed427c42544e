namespace Torritix.SupportAssist.Client.ShimLayer;

using System;
using System.Runtime.Serialization;

/// <summary>
/// ShimException
/// </summary>
[Serializable]
public class ShimException : Exception
{
    /// <summary>
    /// Parameterless implementation of the Exception Class.
    /// </summary>
    public ShimException()
    {
    }

    /// <summary>
    /// ShimException
    /// </summary>
    /// <param name="excep">exc</param>
    /// <param name="errorCode">ShimErrorCode errorCode</param>
    public ShimException(string excep, ShimErrorCode errorCode)
      : base($"ShimException<{excep}>")
    {
        // The message is wrapped as "ShimException<...>", so the text passed in is never the whole
        // Message.
        this.ErrorCode = errorCode;
    }

    /// <summary>
    /// ErrorCode is not set here and keeps its default value.
    /// </summary>
    public ShimException(string message , Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Constructor for serialization through SerializationInfo. It restores the base Exception
    /// state and the ErrorCode that GetObjectData stored.
    /// </summary>
    protected ShimException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        ErrorCode = (ShimErrorCode)info.GetInt32(nameof(ErrorCode));
    }

    /// <summary>
    /// Stores the ErrorCode beside the base Exception state.
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(ErrorCode), (int)ErrorCode);
    }

    /// <summary>
    /// ErrorCode
    /// </summary>
    public ShimErrorCode ErrorCode { get; set; }
}
