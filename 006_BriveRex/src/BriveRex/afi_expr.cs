using CT ;

namespace BriveRex 
{
}
