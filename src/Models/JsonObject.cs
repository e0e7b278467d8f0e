namespace IxlaVo.AspNetCore.Models
{
    /// <summary>
    /// A value stored as one JSON text column.
    /// </summary>
    public class JsonObject<T>
    {
        public JsonObject(T obj)
        {
            Object = obj;
        }

        public T Object { get; set; }
    }
}
