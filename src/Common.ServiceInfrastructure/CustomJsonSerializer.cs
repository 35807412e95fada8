/*
 * A Json.NET serializer subclass that adds nothing, so it serializes as JsonSerializer does.
 */
using Newtonsoft.Json;

namespace Common.ServiceInfrastructure
{
    public class CustomJsonSerializer : JsonSerializer
    {
    }
}
