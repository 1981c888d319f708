// Substituto do SQL Server, que não se tem aqui: um servidor TDS mínimo em 127.0.0.1, sem criptografia, em que o
// System.Data.SqlClient entra e chama Sp_SYS_ConstrainsConsDS. Responde como src/TRATAERRO_NET_CS/Sp_SYS_ConstrainsConsDS.sql,
// a partir de uma tabela em texto com uma linha "nome<TAB>mensagem" por constraint.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerStub
{
    public static class Servidor
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Inicia(int Porta, string Tabela)
        {
            string[][] lLinhas = File.ReadAllLines(Tabela).Where(l => l.Contains('\t')).Select(l => l.Split('\t')).ToArray();
            TcpListener lEscuta = new TcpListener(IPAddress.Loopback, Porta);
            lEscuta.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient lCliente = await lEscuta.AcceptTcpClientAsync();
                    _ = Task.Run(() => Atende(lCliente, lLinhas));
                }
            });
        }

        static void Main(string[] args)
        {
            Inicia(int.Parse(args[0]), args[1]);
            Console.WriteLine("SqlServerStub em 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Cada mensagem vem em pacotes até o bit 0x01 do status; a resposta vai num pacote só
        static void Atende(TcpClient Cliente, string[][] Linhas)
        {
            using (Cliente)
            using (NetworkStream lRede = Cliente.GetStream())
                try
                {
                    while (true)
                    {
                        MemoryStream lDados = new MemoryStream();
                        byte[] h = new byte[8];
                        do
                        {
                            lRede.ReadExactly(h);
                            byte[] lPacote = new byte[(h[2] << 8 | h[3]) - 8];
                            lRede.ReadExactly(lPacote);
                            lDados.Write(lPacote);
                        } while ((h[1] & 1) == 0);
                        byte[] lResposta = Responde(h[0], lDados.ToArray(), Linhas);
                        lRede.Write(new byte[] { 4, 1, (byte)((lResposta.Length + 8) >> 8), (byte)(lResposta.Length + 8), 0, 0, 1, 0 });
                        lRede.Write(lResposta);
                    }
                }
                catch (IOException) { }
        }

        static byte[] Responde(byte Tipo, byte[] Dados, string[][] Linhas)
        {
            // PRELOGIN: VERSION e ENCRYPTION (não suportada)
            if (Tipo == 0x12)
                return new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 };
            MemoryStream lResposta = new MemoryStream();
            BinaryWriter w = new BinaryWriter(lResposta);
            string[][] lAchadas = { };
            // Any login is accepted and its credentials are never read, unlike SQL Server, which
            // checks them and answers a failed login with an error.
            if (Tipo == 0x10)
            {
                // LOGIN7: ENVCHANGE da collation e LOGINACK (TDS 7.4)
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(Collation); w.Write((byte)0);
                w.Write(new byte[] { 0xAD, 18, 0, 1, 0x74, 0, 0, 4, 4 }); w.Write(Encoding.Unicode.GetBytes("Stub")); w.Write(0);
            }
            else if (Tipo == 0x03)
            {
                // RPC: nome e mensagem das linhas com o nome pedido
                string lNome = UltimoParametro(Dados);
                // Every RPC gets this lookup whatever procedure it names, whereas SQL Server runs
                // only the procedure that was called.
                lAchadas = Linhas.Where(l => string.Equals(l[0], lNome, StringComparison.OrdinalIgnoreCase)).ToArray();
                w.Write((byte)0x81); w.Write((short)2);
                foreach (string lColuna in new[] { "NomeConstraint", "Mensagem" })
                {
                    w.Write(0); w.Write((short)1); w.Write((byte)0xE7); w.Write((short)8000); w.Write(Collation);
                    w.Write((byte)lColuna.Length); w.Write(Encoding.Unicode.GetBytes(lColuna));
                }
                foreach (string[] lLinha in lAchadas)
                {
                    w.Write((byte)0xD1);
                    foreach (byte[] lValor in lLinha.Take(2).Select(Encoding.Unicode.GetBytes))
                    {
                        w.Write((short)lValor.Length); w.Write(lValor);
                    }
                }
            }
            // DONE, com a contagem de linhas do RPC
            w.Write((byte)0xFD); w.Write((short)(Tipo == 0x03 ? 0x10 : 0)); w.Write((short)0); w.Write((long)lAchadas.Length);
            return lResposta.ToArray();
        }

        // O valor do último parâmetro nvarchar do RPC (sp_executesql): @NomeConstraint
        static string UltimoParametro(byte[] d)
        {
            int i = BitConverter.ToInt32(d, 0);
            i += (d[i] == 0xFF ? 4 : 2 + 2 * BitConverter.ToUInt16(d, i)) + 2;
            string lValor = null;
            while (i < d.Length)
            {
                i += 1 + 2 * d[i] + 1 + 1 + 2 + 5;
                int lBytes = BitConverter.ToUInt16(d, i);
                bool lNulo = lBytes == 0xFFFF;
                lValor = lNulo ? null : Encoding.Unicode.GetString(d, i + 2, lBytes);
                i += 2 + (lNulo ? 0 : lBytes);
            }
            return lValor;
        }
    }
}
