/*
 * Two exceptions the controller throws when a reading lands in its over-range or fault band. The
 * continuity step catches both and treats them as no continuity.
 */
namespace HiokiManager.Exceptions;

public class HiokiMeasurementFaultException : Exception
{
    public HiokiMeasurementFaultException()
    {
    }

    public HiokiMeasurementFaultException(string message) : base(message)
    {
    }

    public HiokiMeasurementFaultException(string message, Exception inner) : base(message, inner)
    {
    }
}

public class HiokiMeasureOverRangeException : Exception
{
    public HiokiMeasureOverRangeException()
    {
    }

    public HiokiMeasureOverRangeException(string message) : base(message)
    {
    }

    public HiokiMeasureOverRangeException(string message, Exception inner) : base(message, inner)
    {
    }
}
