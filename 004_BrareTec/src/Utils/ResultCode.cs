namespace BrareTec.Utils
{
    enum ResultCode
    {
        /// <summary>
        /// The drawing exists but is not ready yet.
        /// </summary>
        DrawingAlreadyExistsSoonError = 2001,
    }

    enum DrawType
    {
        /// <summary>
        /// The model is parsed and uploaded before the drawing.
        /// </summary>
        Fcd2D3DData = 4,
    }
}
