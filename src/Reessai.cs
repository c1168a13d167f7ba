namespace DalleZo;

/// Ce que la page de l'atelier montre : les mini-PC NORVENIX de ce réseau.
public sealed record VueAtelier(
    IReadOnlyList<LigneAtelier> Lignes,
    bool RegistreLu,
    bool FabricationEnCours,
    string Message);

/// Essais de remontée après une panne, par rangs de délais : 5 s au début,
/// puis un peu plus, jusqu'au plafond de 60 s. Un changement de réseau remet
/// les rangs à zéro et rend l'échéance immédiate ; un essai manuel repousse
/// l'échéance du délai de son rang sans toucher aux rangs. Pur : temps passé
/// en argument.
public sealed class Reessai
{
    /// Rangs de délais : au plafond, tous les 60 s.
    private static readonly TimeSpan[] Delais =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    /// Écart minimal entre deux lignes « prochaine tentative » : un PC laissé
    /// sur la page ne grossit le journal que toutes les dix minutes.
    private static readonly TimeSpan EntreDeuxLignes = TimeSpan.FromMinutes(10);

    private int rang;
    private DateTimeOffset echeance;
    private DateTimeOffset? derniereLigne;

    /// Armé tant que la remontée n'a pas réussi depuis la panne.
    public bool Arme { get; private set; }

    /// Délai du rang, plafonné : 5, 15, 30, puis 60 s sans fin.
    public static TimeSpan DelaiDeRang(int rang) => Delais[Math.Min(rang, Delais.Length - 1)];

    /// Arme l'essai après une panne.
    /// Sans effet s'il l'est déjà.
    public bool Armer(DateTimeOffset maintenant)
    {
        if (Arme)
            return false;
        Arme = true;
        rang = 0;
        // Setting this at arming time means no "next attempt" line is logged during the first ten
        // minutes after a failure.
        derniereLigne = maintenant;
        // Example: armed at t=0, the first attempt is at 5 s. Tic then moves the deadline to 20 s,
        // 50 s, 110 s, and every 60 s after that.
        echeance = maintenant + DelaiDeRang(0);
        return true;
    }

    /// Avance à l'échéance : true quand une nouvelle tentative part.
    public bool Tic(DateTimeOffset maintenant)
    {
        if (!Arme || maintenant < echeance)
            return false;
        // The rank grows without limit. DelaiDeRang caps it, so it only matters up to index 3.
        rang++;
        echeance = maintenant + DelaiDeRang(rang);
        return true;
    }

    /// Le réseau vient de changer de configuration : la probabilité d'une
    /// remontée a changé aussi, on revient au premier rang, tout de suite.
    public void ReseauChange(DateTimeOffset maintenant)
    {
        if (!Arme)
            return;
        rang = 0;
        // Setting the deadline to now makes the next Tic fire at once. That Tic moves the rank to
        // 1, so the delay after it is 15 s.
        echeance = maintenant;
    }

    /// Une tentative manuelle vient d'échouer : les rangs ne bougent pas ;
    /// seule l'échéance de la prochaine tentative part d'ici, au délai du
    /// rang courant.
    public void TentativeManuelle(DateTimeOffset maintenant)
    {
        if (Arme)
            echeance = maintenant + DelaiDeRang(rang);
    }

    /// Remontée : l'essai est désarmé.
    public void Reussi()
    {
        // The rank and deadline are left as they are. Armer resets both on the next failure.
        Arme = false;
        derniereLigne = null;
    }

    /// Secondes avant la prochaine tentative, pour le bandeau.
    public int SecondesRestantes(DateTimeOffset maintenant) =>
        Arme ? Math.Max(0, (int)Math.Ceiling((echeance - maintenant).TotalSeconds)) : 0;

    /// true quand la ligne « prochaine tentative » part au journal — cinq
    /// tentatives ne méritent pas cinq lignes.
    public bool DoitJournaliserLEchec(DateTimeOffset maintenant)
    {
        // This works even when the retry is not armed: after Reussi the first call always logs.
        if (derniereLigne is { } la && maintenant - la < EntreDeuxLignes)
            return false;
        derniereLigne = maintenant;
        return true;
    }
}
