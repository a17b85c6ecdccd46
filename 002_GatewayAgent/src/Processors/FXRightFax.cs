/*
 * Declares an empty internal class with no members or behaviour.
 */
namespace GatewayAgent.Processors
{
   internal class FXRightFax
    {
   
    }
}
