namespace Database.Model
{
    /// <summary>
    /// The "type" or kind of multihead assignment for a 1up or last unit at the head.
    /// </summary>
    public enum MultiheadGroupType
    {
        /// <summary>
        /// Remote group. Robot only. Not used for manual assignments.
        /// </summary>
        Remote = 1,
        /// <summary>
        /// Local group. Created by user via local rule for future assignment.
        /// </summary>
        Local = 2
    }
}
