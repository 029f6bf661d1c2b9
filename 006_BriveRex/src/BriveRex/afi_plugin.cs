namespace BriveRex
{
}
