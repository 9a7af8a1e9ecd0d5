using System;
using System.Collections.Generic;
using ElviRel.Comandos.Eletrica.DimensionarCircuitos;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The sizing settings, the temporary folder and the console are process-wide: the circuit
    /// sizing tests run alone.
    /// </summary>
    [CollectionDefinition("CircuitSizing", DisableParallelization = true)]
    public class CircuitSizingCollection { }

    /// <summary>
    /// Circuits worked out by hand from CircuitSizing's tables, at the defaults (PVC, method B1,
    /// 30 °C so FCT 1.00, length factor 1.2, one circuit per conduit so FCA 1.00).
    /// </summary>
    [Collection("CircuitSizing")]
    public class CircuitSizingTests
    {
        private static CircuitSizing Circuito(double ib, double metros, bool tomada = false, int agrupados = 1)
        {
            var c = new CircuitSizing
            {
                Numero = "1", CorrenteIb = ib, ComprimentoBruto = metros, Tensao = 127, Fases = 1,
                TemNeutro = true, TemTerra = true, TemTomada = tomada, MaxAgrupamento = agrupados,
            };
            c.RecalculateReport();
            return c;
        }

        [Fact]
        public void LightingCircuitTakesTenAmpsAndOnePointFive()
        {
            // Ib 5 A -> 10 A; 1.5 mm² carries 22 A (B1, 2 conductors); drop 2*12*5*0.0178/1.5/127 = 1.12 %.
            var c = Circuito(5, 10);
            Assert.Equal(10, c.DisjuntorCalc);
            Assert.Equal(1.5, c.SecaoCalc);

            c.DisjuntorAdotado = c.DisjuntorCalc;
            c.SecaoAdotada = c.SecaoCalc;
            Assert.Equal(1.12, c.QuedaTensao, 2);
            Assert.Equal("Verde", c.StatusCor);
        }

        [Fact]
        public void SocketCircuitIsHeldToTwoPointFive()
        {
            // 1.5 mm² would carry 8 A, but sockets start at 2.5 mm².
            var c = Circuito(8, 10, tomada: true);
            Assert.Equal(10, c.DisjuntorCalc);
            Assert.Equal(2.5, c.SecaoCalc);

            c.DisjuntorAdotado = 10;
            c.SecaoAdotada = 1.5;
            Assert.Equal("Vermelho", c.StatusCor);
            Assert.EndsWith(SizingSettings.NBR5410RiscoTomada, c.StatusTexto);
        }

        [Fact]
        public void VoltageDropFailsOnALongCircuit()
        {
            // Ib 15 A -> 16 A; L = 40 m x 1.2 = 48 m. Drops: 1.5 -> 13.46 %, 2.5 -> 8.07 %, 4 -> 5.05 %, 6 -> 3.36 %.
            var c = Circuito(15, 40);
            Assert.Equal(16, c.DisjuntorCalc);
            Assert.Equal(6, c.SecaoCalc);

            c.DisjuntorAdotado = 16;
            c.SecaoAdotada = 2.5;
            Assert.Equal(8.07, c.QuedaTensao, 2);
            Assert.Equal("Vermelho", c.StatusCor);
            Assert.Contains(SizingSettings.DuFalha, c.StatusTexto);
        }

        [Theory]
        [InlineData(1, 1.00, 1.5)]   // 1.5 mm² carries 22 A >= 20 A
        [InlineData(4, 0.65, 2.5)]   // 22 x 0.65 = 14.3 A < 20 A; 31 x 0.65 = 20.15 A
        public void GroupedCircuitsNeedALargerSection(int agrupados, double fca, double secao)
        {
            // Ib 18 A -> 20 A; L = 6 m, so the drop stays under 4 % even at 1.5 mm² (2.02 %).
            var c = Circuito(18, 5, agrupados: agrupados);
            Assert.Equal(fca, c.FCA);
            Assert.Equal(20, c.DisjuntorCalc);
            Assert.Equal(secao, c.SecaoCalc);
        }

        [Fact]
        public void MethodDReadsACapacity()
        {
            // Method D shares the B1 table: 1.5 mm² carries 22 A >= 10 A.
            var c = Circuito(5, 10);
            c.Metodo = "D";
            Assert.Equal(1.5, c.SecaoCalc);
            Assert.Equal("Verde", c.StatusCor);
        }

        [Fact]
        public void AnAdoptedBreakerRefreshesTheMemoryFields()
        {
            var c = Circuito(5, 10);
            var avisados = new List<string>();
            c.PropertyChanged += (_, e) => avisados.Add(e.PropertyName);

            c.DisjuntorAdotado = 16;
            Assert.Equal("Ip: 16 A", c.MemVerificacao);
            Assert.Subset(new HashSet<string>(avisados),
                new HashSet<string> { "MemAgrupamento", "MemCapacidade", "MemVerificacao", "MemDu" });
        }

        [Theory]
        [InlineData(30, 1.00)]
        [InlineData(55, 0.61)]
        [InlineData(60, 0.50)]
        public void TemperatureFactorFollowsThePvcTable(int temperatura, double fct)
        {
            int antes = SizingSettings.TemperaturaAmbiente;
            try
            {
                SizingSettings.TemperaturaAmbiente = temperatura;
                Assert.Equal(fct, Circuito(5, 10).FCT);
            }
            finally
            {
                SizingSettings.TemperaturaAmbiente = antes;
            }
        }
    }
}
