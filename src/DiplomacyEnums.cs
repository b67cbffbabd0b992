namespace StrongholdEuropeDE.Runtime {
    // Enums the diplomacy rules, saves and journals share. Every one is int-backed: the saves write
    // them as Int32 and Enum.IsDefined checks raw ints read back, so the numbers below are part of
    // the save format and must stay as they are.

    /// <summary>
    /// What a goods transfer pays for. Gift is 0, because the V1 slot does not store the purpose
    /// and a transfer read from it is a plain gift.
    /// </summary>
    internal enum DiplomacyTransferPurpose {
        Gift = 0,
        Tribute = 1
    }

    /// <summary>
    /// 0 is no kind, so an unset transition fails validation. Values above 3 have no V1 form.
    /// </summary>
    internal enum DiplomacyTeamTransitionKind {
        FormAlliance = 1,
        PlayerBreakAll = 2,
        AiBreak = 3,
        PlayerBreakOne = 4
    }

    internal enum DiplomacyTransferJournalDisposition {
        Unchanged = 0,
        FullyApplied = 1,
        SenderDebitedOnly = 2,
        RecipientCreditedOnly = 3,
        Conflict = 4
    }

    internal enum DiplomacyTeamJournalDisposition {
        Expected = 0,
        TargetApplied = 1,
        Conflict = 2
    }

    internal enum DiplomacyRequestOutcome {
        Rejected = 0,
        Locked = 1,
        DemandIssued = 2,
        AllianceReady = 3,
        AllianceBlocked = 4
    }

    internal enum DiplomacyPresentationEventKind {
        AllianceOffered = 0,
        AllianceFormed = 1,
        AllianceBroken = 2,
        TruceFormed = 3,
        TradePactFormed = 4,
        SupportRequested = 5,
        SupportFulfilled = 6,
        UltimatumIssued = 7,
        UltimatumFulfilled = 8,
        SubmissionOffered = 9,
        SubmissionDeclined = 10,
        FealtyEstablished = 11,
        FealtyReleased = 12,
        EqualityRequested = 13,
        EqualityGranted = 14,
        EqualityRefused = 15,
        TributePaid = 16,
        TributeDefaulted = 17,
        RestitutionAccepted = 18
    }

    /// <summary>
    /// Honorable to Demanding follow the catalogue, which is indexed by the value. Pacifist has no
    /// catalogue profile, so no relation can carry it.
    /// </summary>
    internal enum DiplomacyV2PersonalityKind {
        Honorable = 0,
        Mercantile = 1,
        Wary = 2,
        Warlike = 3,
        Opportunistic = 4,
        Loyal = 5,
        Demanding = 6,
        Pacifist = 7
    }

    internal enum DiplomacyV2NegotiationStage {
        Unknown = 0,
        Hostile = 1,
        Blocked = 2,
        Contact = 3,
        Negotiating = 4,
        Trusted = 5,
        AllianceReady = 6,
        Allied = 7,
        Ultimatum = 8
    }

    internal enum DiplomacyV2AgreementKind {
        None = 0,
        Truce = 1,
        TradePact = 2,
        Alliance = 3,
        Vassalage = 4
    }

    internal enum DiplomacyV2EventKind {
        None = 0,
        AllianceInherited = 1,
        StrategicReassessment = 2,
        GiftReceived = 3,
        NegotiationPressed = 4,
        DemandIssued = 5,
        RestitutionRequested = 6,
        DemandFulfilled = 7,
        RestitutionAccepted = 8,
        TruceFormed = 9,
        TradePactFormed = 10,
        AllianceFormed = 11,
        AllianceBroken = 12,
        AgreementBrokenByPlayer = 13,
        MilitaryIncursion = 14,
        AllianceBetrayalObserved = 15,
        HostileAct = 16,
        AgreementExpired = 17,
        AllianceWarned = 18,
        SupportRequested = 19,
        ProactiveSupportRecognized = 20,
        DemandMissed = 21,
        OfferRejected = 22
    }

    /// <summary>
    /// Other is 0: a relation that never received a gift keeps it.
    /// </summary>
    internal enum DiplomacyV2GoodCategory {
        Other = 0,
        Materials = 1,
        Food = 2,
        Luxury = 3,
        Weapons = 4,
        Gold = 5
    }

    internal enum DiplomacyV2DemandPurpose {
        None = 0,
        Courtship = 1,
        TradeProof = 2,
        AllianceTerms = 3,
        Restitution = 4,
        Support = 5,
        Ultimatum = 6
    }

    internal enum DiplomacyV2DemandResolution {
        TruceFormed = 0,
        TradePactFormed = 1,
        AllianceTermsAccepted = 2,
        AllianceReady = 3,
        RestitutionAccepted = 4,
        SupportFulfilled = 5,
        UltimatumFulfilled = 6
    }

    internal enum DiplomacyV2BreachKind {
        ManualTreatyEnd = 0,
        TreacherousAttack = 1,
        MilitaryIncursion = 2,
        PlayerAllianceAbandonment = 3,
        VassalRebellion = 4,
        TributeDefault = 5,
        FailedSupportUltimatum = 6
    }

    internal enum DiplomacyV2RelationshipDecisionKind {
        None = 0,
        EndAlliance = 1,
        EndAgreement = 2,
        AcceptAllianceOffer = 3,
        RejectAllianceOffer = 4
    }

    internal enum DiplomacyV2VassalRole {
        None = 0,
        LocalIsVassal = 1,
        CoalitionIsVassal = 2,
        WithinCoalition = 3
    }

    internal enum DiplomacyV2VassalActionKind {
        None = 0,
        AcceptSubjugation = 1,
        RefuseSubjugation = 2,
        GrantEquality = 3,
        RejectEquality = 4,
        Release = 5,
        ClaimEquality = 6
    }

    internal enum DiplomacyV2SubmissionOfferOrigin {
        None = 0,
        AiOffer = 1,
        PlayerDemand = 2
    }

    internal enum DiplomacyV2SubmissionTemperament {
        Yielding = 0,
        Adaptable = 1,
        Steadfast = 2,
        Proud = 3,
        Unyielding = 4
    }

    internal enum DiplomacyV2SubmissionAttemptResult {
        Blocked = 0,
        Refused = 1,
        Offered = 2
    }

    internal enum DiplomacyV2SubmissionAvailability {
        Unavailable = 0,
        ActiveFealty,
        OtherDecisionPending,
        CoalitionHasMultipleMembers,
        EqualAlliance,
        ActiveTreaty,
        NegotiationPending,
        RelationshipBlocked,
        LordUnknown,
        LordNeverSubmits,
        LordNotEligible,
        NoRemainingOpponent,
        OfferPending,
        OfferCommitting,
        OfferCooldown,
        AwaitingDailyAssessment,
        PressureNotEstablished,
        PressureDeveloping,
        AwaitingOffer
    }

    internal enum DiplomacyV2AttackTargetKind {
        Unit = 0,
        Building = 1,
        WallTile = 2,
        GroundTile = 3
    }
}
