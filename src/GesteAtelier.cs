/*
 * Action that Regles.EtatAtelier pairs with a box's state label: Fabriquer, RefaireEtiquette, or
 * none with Aucun.
 */
namespace DalleZo;

public enum GesteAtelier
{
    Fabriquer,
    RefaireEtiquette,
    Aucun,
}
