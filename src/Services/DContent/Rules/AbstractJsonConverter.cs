/*
 * Base for Newtonsoft converters that choose a concrete subtype by inspecting the JSON object and
 * then fill it through normal deserialization. Reading only: WriteJson throws.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaVo.AspNetCore.Services.DContent.Rules
{
    public abstract class AbstractJsonConverter<T> : JsonConverter
    {
        /// <summary>
        /// Subclasses inspect jObject to choose and construct the target; its properties are set
        /// afterwards by Populate.
        /// </summary>
        protected abstract T Create(Type objectType, JObject jObject);

        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            T target = Create(objectType, jObject);
            // A new reader over the loaded object is needed because Load has already consumed the
            // original reader.
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// True only when the property exists with exactly that token type; "id": "5" fails a check
        /// for Integer.
        /// </summary>
        protected static bool FieldExists(JObject jObject, string name, JTokenType type)
        {
            JToken token;
            return jObject.TryGetValue(name, out token) && token.Type == type;
        }
    }
}
