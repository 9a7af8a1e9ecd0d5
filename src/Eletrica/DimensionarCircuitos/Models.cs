/*
 * Defines a plain data holder for per-conduit sizing results, plus two fixed numeric lists of
 * standard sizes held in static properties.
 */
using System.Collections.Generic;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    public class ConduitSizing
    {
        public Autodesk.Revit.DB.ElementId Id { get; set; }
        public string Tipo { get; set; }
        public double DiametroInternoMm { get; set; } 
        public int QtdCircuitos { get; set; }
        public int QtdAgrupados { get; set; }
        public double TaxaOcupacao { get; set; }
        public string Status { get; set; }
    }

    public static class ListasPadrao
    {
        /// <summary>
        /// Values run in ascending order, 26 entries from 2.0 to 630.0. The getter always returns
        /// the same List instance, so any change a caller makes is seen by every later reader.
        /// </summary>
        public static List<double> Disjuntores { get; } = new List<double> 
        { 
            2.0, 4.0, 6.0, 10.0, 16.0, 20.0, 25.0, 32.0, 40.0, 50.0, 63.0, 
            70.0, 80.0, 100.0, 125.0, 150.0, 160.0, 175.0, 200.0, 225.0, 
            250.0, 315.0, 350.0, 400.0, 500.0, 630.0
        };

        /// <summary>
        /// Ascending order, 15 entries from 1.5 to 240.0.
        /// </summary>
        public static List<double> Secoes { get; } = new List<double> 
        { 
            1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 
            120.0, 150.0, 185.0, 240.0
        };
    }
}
