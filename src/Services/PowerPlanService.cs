using System.Text.RegularExpressions;
using JalvaLix.Core;

namespace JalvaLix.Services;

/// <summary>Lecture du plan d'alimentation Windows actif (powercfg).</summary>
public static class PowerPlanService
{
    /// <summary>GUID puis nom entre parenthèses ; les mots autour changent avec la langue de Windows.</summary>
    private static readonly Regex PlanActif = new(
        @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*\((.+)\)");

    /// <summary>Retourne le GUID et le nom du plan actif, ou null si powercfg échoue.</summary>
    public static async Task<(string Guid, string Nom)?> LirePlanActif()
    {
        var r = await PowerShellRunner.Executer("powercfg", "/getactivescheme", 30);
        var m = PlanActif.Match(r.Sortie);
        if (!r.Succes || !m.Success)
        {
            Logger.Avertissement("Plan d'alimentation non lu : " + r.Erreur);
            return null;
        }
        return (m.Groups[1].Value, m.Groups[2].Value.Trim());
    }
}
