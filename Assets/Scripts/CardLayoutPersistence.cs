/*
 * Saves and restores the card layout as JSON: Serialize wraps the cards and the current exhibition
 * state in a versioned object, and Deserialize accepts that object or a bare legacy array of
 * cards. Loading checks the raw token tree first, rejecting duplicate keys, wrong value types,
 * non-finite numbers and missing card ids, and only then decodes with Unity's JSON serializer and
 * cross-checks the decoded cards against the tokens. A file whose version or progression version
 * is above what this build knows is flagged instead of read, and ExhibitionState.Current is
 * replaced only after a versioned object passes every check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Serialization.Json;
using UnityEngine;

[Serializable]
public class CardLayoutSaveData
{
    /// <summary>
    /// Each save stamps this number; Deserialize treats any larger value in a file as written by a
    /// newer build.
    /// </summary>
    public const int CurrentVersion = 6;
    public int version = CurrentVersion;
    public List<CardSaveData> cards = new List<CardSaveData>();
    public ExhibitionState exhibition;
}

public static class CardLayoutPersistence
{
    /// <summary>
    /// Doubles go through PreciseDoubleAdapter so values such as latitude and longitude come back
    /// unchanged after a save and load.
    /// </summary>
    private static readonly JsonSerializationParameters SerializationParameters =
        new JsonSerializationParameters
    {
        UserDefinedAdapters = new List<IJsonAdapter> { new PreciseDoubleAdapter() }
    };

    public static string Serialize(List<CardSaveData> cards)
    {
        // A null list is written as an empty cards array, and the exhibition block is whatever
        // ExhibitionState.Current holds at the moment of saving.
        return JsonSerialization.ToJson(new CardLayoutSaveData
        {
            cards = cards ?? new List<CardSaveData>(),
            exhibition = ExhibitionState.Current
        }, SerializationParameters);
    }

    /// <summary>
    /// Decodes the current versioned object while retaining bare legacy arrays.
    /// A newer object version is reported without interpreting or writing it.
    /// </summary>
    public static List<CardSaveData> Deserialize(string json, out bool newerVersion)
    {
        newerVersion = false;
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("The card layout is empty or incomplete.");

        // Duplicate keys make parsing throw rather than letting one value silently override
        // another.
        JToken root = JToken.Parse(json, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
        // A bare array carries no version or exhibition data, so this path leaves
        // ExhibitionState.Current as it is.
        JArray legacyCards = root as JArray;
        if (legacyCards != null)
        {
            ValidateCards(legacyCards);
            return NormalizeCards(JsonSerialization.FromJson<List<CardSaveData>>(json,
                SerializationParameters), legacyCards);
        }

        JObject document = root as JObject;
        long version;
        // The version must be a JSON integer that fits a long and is at least 1; a missing,
        // string, fractional or zero version throws. Versions 1 through CurrentVersion all
        // continue down the same path.
        if (document == null || document["version"]?.Type != JTokenType.Integer ||
            !long.TryParse(document["version"].ToString(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture, out version) || version < 1)
            throw new FormatException(
                "The card layout needs a valid versioned object or legacy card array.");
        // For example version 7 against CurrentVersion 6 returns an empty list with the flag set,
        // and nothing further in the file is read or applied.
        newerVersion = version > CardLayoutSaveData.CurrentVersion;
        if (newerVersion) return new List<CardSaveData>();

        // An absent cards key throws while an empty array is accepted, so a missing key cannot be
        // mistaken for an empty collection.
        JArray modernCards = document["cards"] as JArray;
        if (modernCards == null)
            throw new FormatException("The card layout needs an explicit cards array (empty is [])."); 
        ValidateCards(modernCards);

        JToken exhibitionToken = document["exhibition"];
        if (exhibitionToken != null && exhibitionToken.Type != JTokenType.Null)
        {
            JObject exhibition = exhibitionToken as JObject;
            if (exhibition == null)
                throw new FormatException("The exhibition state must be an object.");
            JObject progression = exhibition["progression"] as JObject;
            long progressionVersion;
            // A progression block newer than GalleryProgression.CurrentVersion is handled like a
            // newer file version; a missing or non-integer progression version does not trigger
            // this.
            if (progression != null && progression["version"]?.Type == JTokenType.Integer &&
                long.TryParse(progression["version"].ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out progressionVersion) &&
                progressionVersion > GalleryProgression.CurrentVersion)
            { newerVersion = true; return new List<CardSaveData>(); }
            ValidateOptionalArray(exhibition, "works", JTokenType.Object, false);
            ValidateOptionalArray(exhibition, "offers", JTokenType.Object, false);
            ValidateFieldValues(exhibition, typeof(ExhibitionState), "exhibition");
        }

        // Decoding runs only after all token checks have passed, so a rejected file throws before
        // any current state is changed.
        CardLayoutSaveData saveData = JsonSerialization.FromJson<CardLayoutSaveData>(json,
            SerializationParameters);
        if (saveData == null)
            throw new FormatException("The card layout could not be decoded.");
        List<CardSaveData> cards = NormalizeCards(saveData.cards, modernCards);
        // Missing exhibition data becomes a fresh state, and its lists are made non-null before
        // GalleryProgression.Initialize runs and the state becomes current.
        ExhibitionState state = saveData.exhibition ?? new ExhibitionState();
        if (state.works == null) state.works = new List<ExhibitionWork>();
        if (state.offers == null) state.offers = new List<ExhibitionOffer>();
        GalleryProgression.Initialize(state);
        ExhibitionState.Current = state;
        return cards;
    }

    private static void ValidateCards(JArray cards)
    {
        foreach (JToken token in cards)
        {
            JObject card = token as JObject;
            // The cardId must be a non-blank JSON string; NormalizeCards later relies on it to
            // match decoded cards to their tokens by index.
            if (card == null || card["cardId"]?.Type != JTokenType.String ||
                string.IsNullOrWhiteSpace((string)card["cardId"]))
            {
                throw new FormatException("Each saved card needs an object with a nonempty cardId.");
            }
            ValidateOptionalArray(card, "tags", JTokenType.String, true);
            ValidateOptionalArray(card, "conceptTags", JTokenType.String, true);
            ValidateOptionalArray(card, "relationships", JTokenType.Object, true);
            ValidateFieldValues(card, typeof(CardSaveData), "card");
        }
    }

    /// <summary>
    /// Walks the token against the C# type by reflection: a missing key is accepted, JSON null only
    /// for reference types, and objects are checked over their public instance fields, so unknown
    /// extra keys are ignored. For example {"position":{"x":"1"}} on a card fails with "Saved
    /// card.position.x is not a valid Single."
    /// </summary>
    private static void ValidateFieldValues(JToken value, Type type, string path)
    {
        if (value == null) return;
        if (value.Type == JTokenType.Null)
        {
            if (type.IsValueType) throw new FormatException("Saved " + path + " cannot be null.");
            return;
        }
        bool valid;
        // Date tokens are accepted because JSON.NET parses date-like strings into Date tokens by
        // default, which can happen to timestamp fields such as createdAt.
        if (type == typeof(string)) valid = value.Type == JTokenType.String || value.Type == JTokenType.Date;
        else if (type == typeof(bool)) valid = value.Type == JTokenType.Boolean;
        else if (type == typeof(int)) valid = value.Type == JTokenType.Integer && int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        else if (type == typeof(float) || type == typeof(double))
        {
            double number;
            // NaN and infinity are refused, and a float field also rejects magnitudes beyond
            // float.MaxValue, such as 1e39.
            valid = (value.Type == JTokenType.Integer || value.Type == JTokenType.Float) &&
                double.TryParse(value.ToString(Newtonsoft.Json.Formatting.None), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number) &&
                !double.IsNaN(number) && !double.IsInfinity(number) &&
                (type != typeof(float) || Math.Abs(number) <= float.MaxValue);
        }
        else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            valid = value is JArray;
            JArray array = value as JArray;
            if (array != null)
                for (int i = 0; i < array.Count; i++)
                    ValidateFieldValues(array[i], type.GetGenericArguments()[0], path + "[" + i + "]");
        }
        else
        {
            // Every other type, including structs such as Vector3, must appear as a JSON object.
            valid = value is JObject;
            JObject original = value as JObject;
            if (original != null)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    ValidateFieldValues(original[field.Name], field.FieldType, path + "." + field.Name);
        }
        if (!valid) throw new FormatException("Saved " + path + " is not a valid " + type.Name + ".");
    }

    private static void ValidateOptionalArray(JObject owner, string key, JTokenType elementType,
        bool allowNullEntries)
    {
        JToken token = owner[key];
        if (token == null || token.Type == JTokenType.Null) return;
        JArray values = token as JArray;
        if (values == null) throw new FormatException("Saved " + key + " must be an array or null.");
        foreach (JToken value in values)
        {
            // Null entries pass only where allowNullEntries is set, as for the card lists, while
            // exhibition works and offers reject them.
            if (value.Type == elementType || (allowNullEntries && value.Type == JTokenType.Null)) continue;
            throw new FormatException("Saved " + key + " contains an invalid entry.");
        }
    }

    private static List<CardSaveData> NormalizeCards(List<CardSaveData> cards, JArray source)
    {
        // The decoded list must line up one to one with the source array, in count and in cardId
        // at each index, so a card the serializer dropped or altered throws instead of vanishing
        // from the save.
        if (cards == null || cards.Count != source.Count)
            throw new FormatException("The saved ownership list could not be decoded completely.");
        for (int i = 0; i < cards.Count; i++)
        {
            CardSaveData card = cards[i];
            if (card == null || card.cardId != (string)source[i]["cardId"])
                throw new FormatException("A saved card could not be decoded completely.");
            // Lists that were null or absent in the file become empty so callers can use them
            // without null checks.
            if (card.tags == null) card.tags = new List<string>();
            if (card.conceptTags == null) card.conceptTags = new List<string>();
            if (card.relationships == null) card.relationships = new List<ScrapRelationship>();
        }
        return cards;
    }

    private sealed class PreciseDoubleAdapter : IJsonAdapter<double>
    {
        public void Serialize(in JsonSerializationContext<double> context, double value)
        {
            // The "R" round-trip format with invariant culture writes text that parses back to the
            // same double regardless of locale.
            context.Writer.WriteValueLiteral(value.ToString("R", CultureInfo.InvariantCulture));
        }

        public double Deserialize(in JsonDeserializationContext<double> context)
        {
            return context.SerializedValue.AsDouble();
        }
    }
}
