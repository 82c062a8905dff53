/*
 * Supplies the options for placing an art order: quantity steps, arrival styles unlocked by
 * progression, a rotating trio of briefs per show, affordable quantity and targeting combinations,
 * and a one-line next-step message. A brief with a source name is priced as targeted; the mixed
 * salon has no source. Prices and permissions come from ExhibitionEconomy and GalleryProgression.
 * Player-facing text comes from GameCopy keys.
 */
using System;
using System.Collections.Generic;

public static class ArtOrderOptions {
  /// <summary>
  /// Callers refer to these steps by index through Choice.QuantityIndex, and the read-only wrapper
  /// keeps the steps from being changed.
  /// </summary>
  public static readonly IReadOnlyList<int> Quantities = Array.AsReadOnly(
    new[]{1, 3, 6, 9});

  /// <summary>
  /// Tumble is always allowed; &amp;&amp; binds tighter than ||, so Van and Float each need their
  /// own unlock.
  /// </summary>
  public static bool CanUseArrival(
    ExhibitionState state, ArtworkArrival arrival) =>
    arrival == ArtworkArrival.Tumble ||
    arrival == ArtworkArrival.Van &&
      GalleryProgression.Has(state, "arrival_van") ||
    arrival == ArtworkArrival.Float &&
      GalleryProgression.Has(state, "arrival_float");

  /// <summary>
  /// Null means the style is allowed; otherwise the reason names the Float or Van skill, with a
  /// generic message for any other style.
  /// </summary>
  public static string ArrivalLockedReason(
    ExhibitionState state, ArtworkArrival arrival) =>
    CanUseArrival(state, arrival) ? null
    : arrival == ArtworkArrival.Float
      ? GameCopy.Get(
          "ArtOrderOptions.learn_float_parade_in_gallery_skills_to_guide_your_paintings_gent")
    : arrival == ArtworkArrival.Van
      ? GameCopy.Get(
          "ArtOrderOptions.learn_van_arrival_in_gallery_skills_to_book_the_delivery_van")
    : GameCopy.Get("ArtOrderOptions.choose_an_available_arrival_style");

  public readonly struct Brief {
    public readonly string Title, Description, Source;
    public readonly int Count;
    public readonly bool Van;
    public Brief(string title, string description, string source, int count,
                 bool van = false) {
      Title = title; Description = description; Source = source; Count = count;
      Van = van;
    }
    public WikimediaArtSource.Artist Artist {
      get {
        // Copied to a local because a lambda inside a struct cannot capture this.
        string source = Source;
        // Array.Find returns default when no roster entry matches, as for the mixed brief's null
        // source.
        return Array.Find(WikimediaArtSource.Roster,
                          artist => artist.Source == source);
      }
    }
    /// <summary>
    /// Any non-null source is priced as a targeted order.
    /// </summary>
    public int Price => ExhibitionEconomy.OrderPrice(Count, Source != null);
  }
  /// <summary>
  /// Twelve artist briefs; each gives a source name, the count it requests and, where the last
  /// argument is true, sets Van.
  /// </summary>
  static readonly Brief[] ArtistBriefs = new[] {
    new Brief(
      GameCopy.Get("ArtOrderOptions.light_colour"),
      GameCopy.Get("ArtOrderOptions.let_an_impressionist_set_the_mood_for_a_luminous_little_room"),
      "monet", 3, true),
    new Brief(
      GameCopy.Get("ArtOrderOptions.a_little_wild"),
      GameCopy.Get("ArtOrderOptions.start_with_one_unexpected_find_from_a_wonderfully_imaginative_pai"),
      "rousseau", 1),
    new Brief(
      GameCopy.Get("ArtOrderOptions.colour_in_motion"),
      GameCopy.Get("ArtOrderOptions.build_a_small_artist_spotlight_around_energetic_brushwork"),
      "van gogh", 3, true),
    new Brief(
      GameCopy.Get("ArtOrderOptions.quiet_company"),
      GameCopy.Get("ArtOrderOptions.give_one_dutch_master_room_to_hold_your_attention"),
      "vermeer", 1),
    new Brief(
      GameCopy.Get("ArtOrderOptions.bold_rhythms"),
      GameCopy.Get("ArtOrderOptions.explore_an_abstract_artist_s_work_and_make_your_own_connections"),
      "kandinsky", 3, true),
    new Brief(
      GameCopy.Get("ArtOrderOptions.moments_to_keep"),
      GameCopy.Get("ArtOrderOptions.begin_an_intimate_artist_spotlight_with_an_impressionist_s_eye"),
      "cassatt", 3),
    new Brief(
      GameCopy.Get("ArtOrderOptions.a_sense_of_drama"),
      GameCopy.Get("ArtOrderOptions.let_one_baroque_painting_become_the_room_s_conversation_starter"),
      "gentileschi", 1),
    new Brief(
      GameCopy.Get("ArtOrderOptions.playful_possibilities"),
      GameCopy.Get("ArtOrderOptions.invite_a_modernist_into_the_gallery_and_see_where_the_room_goes"),
      "klee", 3),
    new Brief(
      GameCopy.Get("ArtOrderOptions.a_different_view"),
      GameCopy.Get("ArtOrderOptions.explore_one_printmaker_s_world_then_find_your_favourite_detail"),
      "hokusai", 3, true),
    new Brief(
      GameCopy.Get("ArtOrderOptions.look_again"),
      GameCopy.Get("ArtOrderOptions.make_space_for_a_single_photograph_and_a_slower_kind_of_looking"),
      "julia cameron", 1),
    new Brief(
      GameCopy.Get("ArtOrderOptions.soft_impressions"),
      GameCopy.Get("ArtOrderOptions.give_this_impressionist_a_small_show_of_her_own"),
      "morisot", 3),
    new Brief(
      GameCopy.Get("ArtOrderOptions.strange_wonderful"),
      GameCopy.Get("ArtOrderOptions.build_your_next_conversation_around_a_symbolist_s_work"),
      "klimt", 1)
  };
  public static Brief[] ExhibitionBriefs(int show, int page = 0) {
    // Each show or page step advances two briefs, wrapping through the twelve; negatives clamp to
    // zero and long arithmetic avoids overflow. E.g. show 3, page 1: (2 + 1) * 2 % 12 = 6, giving
    // briefs 6 and 7. Show 7, page 0 wraps back to 0.
    int pair = (int)(((long)Math.Max(0, show - 1) + Math.Max(0, page)) * 2 %
               ArtistBriefs.Length);
    // The mixed salon always comes first, untargeted, for three works.
    return new[] {
      new Brief(GameCopy.Get("ArtOrderOptions.a_mixed_salon"),
                GameCopy.Get("ArtOrderOptions.a_little_room_for_unexpected_connections_find_a_thread_of_your_ow"), null, 3),
      ArtistBriefs[pair],
      ArtistBriefs[(pair + 1) % ArtistBriefs.Length]
    };
  }

  /// <summary>
  /// True once the show is open, no orders remain or funds fall below 10; a null state gives false.
  /// </summary>
  public static bool NeedsShow(ExhibitionState state) =>
    state != null &&
    (state.opened || state.orders <= 0 || state.funds < 10);

  public readonly struct Choice {
    public readonly int QuantityIndex;
    public readonly bool Targeted;
    public Choice(int quantityIndex, bool targeted) {
      QuantityIndex = quantityIndex; Targeted = targeted;
    }
  }
  public static List<Choice> AffordableChoices(
    ExhibitionState state, bool artistsAvailable) {
    List<Choice> result = new();
    // The untargeted option precedes the targeted one for each quantity, so the list runs by
    // quantity and then targeting.
    for (int i = 0; i < Quantities.Count; i++) {
      if (ExhibitionEconomy.CanOrder(state, Quantities[i], false)) {
        result.Add(new Choice(i, false));
      }
      if (artistsAvailable &&
          ExhibitionEconomy.CanOrder(state, Quantities[i], true)) {
        result.Add(new Choice(i, true));
      }
    }
    return result;
  }
  public static string NextStep(
    ExhibitionState state, int count, bool targeted) {
    // Checks run in a fixed order and the first blocking one wins: open show, no orders, quantity
    // above the progression cap, then price.
    if (state.opened) {
      return GameCopy.Get(
        "ArtOrderOptions.your_exhibition_is_still_open_even_if_its_visitors_have_left_revi");
    }
    if (state.orders <= 0) {
      return GameCopy.Get(
        "ArtOrderOptions.all_orders_used_choose_prepare_next_show_below_hang_your_finds_in");
    }
    if (count > GalleryProgression.MaxOrder(state)) {
      return GameCopy.Format(
        "ArtOrderOptions.learn_larger_order_skills_to_request_count_works_you_can_order_up",
        count, GalleryProgression.MaxOrder(state));
    }
    int price = ExhibitionEconomy.OrderPrice(count, targeted);
    if (state.funds < price) {
      // Under 10 funds the message points to the next show; otherwise it states the shortfall,
      // price minus funds.
      return state.funds < 10
        ? GameCopy.Get(
            "ArtOrderOptions.low_on_funds_choose_prepare_next_show_below_hang_your_finds_and_i")
        : GameCopy.Format(
            "ArtOrderOptions.price_state_funds_more_credits_needed_try_fewer_works_a_mixed_ord",
            price - state.funds);
    }
    return GameCopy.Get(
      "ArtOrderOptions.ready_to_send_one_order_used_when_your_art_arrives_arrival_style");
  }
}
