/*
 * Empty public class with no members in the Unity.Interception.Utilities namespace.
 */
namespace Unity.Interception.Utilities
{
    public class FakeClass { } 
}
