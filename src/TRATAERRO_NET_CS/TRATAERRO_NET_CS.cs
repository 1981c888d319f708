/*
 * Turns an exception into a message for the caller and appends it to a text log. Each Main
 * overload passes the exception text to FazTipo, which tries to pull out a constraint or index
 * name and sets the shared lDb flag. When the flag is set, Mensagem looks that name up through a
 * stored procedure and uses the stored text instead. The result goes to RegistraErro, which
 * appends a line to LogErro.txt under the application base directory. FazTipo must run before lDb
 * is read, because the flag keeps the last call's value on this instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace TRATAERRO_NET_CS
{
    public class ClTrataErro
    {
        #region "Variaveis"

        private string AppPath;
        private SqlConnection lConn;
        /// <summary>
        /// Written by each FazTipo call and read right after it by Main to choose between a
        /// database lookup and the raw message.
        /// </summary>
        private bool lDb=false;

        #endregion

        #region Eventos da classe

        /// <summary>
        /// Mensagem uses this connection as given; SqlDataAdapter.Fill opens and closes it itself
        /// if it is closed.
        /// </summary>
        public ClTrataErro(SqlConnection cConn)
        {
            lConn = cConn;
            AppPath = System.AppDomain.CurrentDomain.BaseDirectory;
           

        }
        /// <summary>
        /// lConn stays null here, so Mensagem opens its own connection from the "StringDeConexao"
        /// connection string.
        /// </summary>
        public ClTrataErro()
        {
            AppPath = System.AppDomain.CurrentDomain.BaseDirectory;

        }

        #endregion

        #region "Funções"

        /// <summary>
        /// Example: for "violation of PRIMARY KEY constraint 'PK_Cli'. Cannot", the text after
        /// "constraint " is "'PK_Cli'. Cannot" and the next quote is at 7. Substring(1, 6) gives
        /// "PK_Cli". That has no double quote, so the inner Substring(0, -1) throws and the
        /// fallback returns "PK_Cli".
        /// </summary>
        private string FazTipo(string Desc)
        {
            int NPos;
            string lMRetorno;

            //Analise de Caracter

            try
            {
                // The search starts at index 1, so a match at position 0 is not found. Without
                // "CONSTRAINT", the checks for "IX_" and then "REFERENCE" follow.
                if ((NPos = Desc.ToUpper().IndexOf("CONSTRAINT", 1)) == -1)
                {
                    //Bug IX_

                    if((NPos = Desc.ToUpper().IndexOf("IX_")) != -1)
                    { 

                     // Element 0 is the text from "IX_" up to the first single quote, which is
                     // taken as the index name.
                     string[] lForeignKey = Desc.Substring(Desc.ToUpper().IndexOf("IX_")).Split("'".ToCharArray());
                        if (lForeignKey.Length != 0)
                        {
                            lDb = true;
                            return lForeignKey[0].Trim().ToUpper();
                            //Fecha Bug IX_
                        }
                    }
                    if((NPos = Desc.ToUpper().IndexOf("REFERENCE", 1)) != -1)
                    { 
                   
                     // Element 1 is the text between the first two double quotes after
                     // "REFERENCE".
                     string[] lForeignKey = Desc.Substring(Desc.ToUpper().IndexOf("REFERENCE")).Split("\"".ToCharArray());
                        if (lForeignKey.Length >1)
                        {
                            lDb = true;
                            return lForeignKey[1].Trim().ToUpper();

                        }
                    }
                    // No name was recognised, so the message is passed through unchanged and no
                    // lookup takes place.
                    lDb = false;

                    return Desc;

                }
                else
                {
                    lDb = true;
                    // Skips the 10 letters of "CONSTRAINT" plus the following space, leaving the
                    // quote that opens the name at index 0.
                    lMRetorno = Desc.Substring(NPos + 11, Desc.Length - (NPos + 11));
                    NPos = lMRetorno.IndexOf("'", 1);
                    //Teste Bug Foreing Key
                    try
                    { return lMRetorno.Substring(1, NPos - 1).Substring(0, lMRetorno.Substring(1, NPos - 1).IndexOf("\"")); }
                    catch (Exception)
                    { return lMRetorno.Substring(1, NPos - 1); }
                    //Fecha Teste Bug Foreing Key

                }



              
            }

            catch 
            {

                // Any failure, such as a Substring index out of range, falls back to the raw
                // message. lDb keeps whatever value it was last given.
                return Desc;
            }
        }


        private void GravaErroNT(string CodErro, string MSG)
        {
            string lMSGEntrada;
            // Writes the message to the Windows Event Log as an Error entry under the source
            // "TRATAERRO_NET_CS".
            System.Diagnostics.EventLog Erro = new System.Diagnostics.EventLog();
            lMSGEntrada = "Msg Erro - > " + CodErro + "  " + MSG;
            Erro.Source = "TRATAERRO_NET_CS";
            Erro.WriteEntry(lMSGEntrada, System.Diagnostics.EventLogEntryType.Error);
            Erro.Dispose();

        }

        private void GravaErroDb(string CodErro, string MSG)
        {

            string lMSGEntrada;

            lMSGEntrada = "Data :" + System.DateTime.Now.ToShortDateString() + " Hora : " + System.DateTime.Now.ToShortTimeString() + " Msg Erro - > " + CodErro + "  " + MSG;

        }

        private void GravaErroTexto(string CodErro, string MSG)
        {

            string lMSGEntrada;

            lMSGEntrada = "Data :" + System.DateTime.Now.ToShortDateString() + " Hora : " + System.DateTime.Now.ToShortTimeString() + " Msg Erro - > " + CodErro + "  " + MSG;

            // StreamWriter in append mode creates LogErro.txt when it is missing. The folder is
            // created first on first use.
            string lCaminho = AppPath + "LogErro" + System.IO.Path.DirectorySeparatorChar;

            if (!(System.IO.Directory.Exists(lCaminho)))
                System.IO.Directory.CreateDirectory(lCaminho);

            System.IO.StreamWriter File = new System.IO.StreamWriter(lCaminho + "LogErro.txt", true);
            File.WriteLine(lMSGEntrada);
            File.Close();

        }

        private void RegistraErro(string Msg)
        {
            // Every log line goes through here with the fixed code "1000".
            GravaErroTexto("1000", Msg);
        }

        #endregion

        #region "Metodos"

        /// <summary>
        /// The log always includes the SQL. For a recognised constraint, the caller gets only the
        /// looked-up text, without the SQL or the quote replacement. Otherwise it gets the message
        /// with the SQL appended and single quotes replaced.
        /// </summary>
        public string Main(Exception Erro, string Modulo, string SQL)
        {

            //Analise de Funcao

            string lMSGEntrada, lMRetorno, lNomeMensagem;

            lMSGEntrada = FazTipo(Erro.Message);

            if (lDb == true)
                lMRetorno = Mensagem(lMSGEntrada);
            else
                lMRetorno = lMSGEntrada;

            lNomeMensagem = lMRetorno;

            lMRetorno = lMRetorno + "\r\n --SQL-->>" + SQL;

            // Single quotes become spaces in both the log line and the non-constraint return
            // value.
            lMRetorno = lMRetorno.Replace("'", " ");

            RegistraErro(Modulo + " :: " + Erro.Source.ToString() + " :: " + Erro.TargetSite.Name + " :: " + lMRetorno);

            if (lDb == true)
                return lNomeMensagem;
            else
                return lMRetorno;

        }

        /// <summary>
        /// Unlike the other overload, this one logs the stack trace, and it always returns the
        /// quote-stripped message.
        /// </summary>
        public string Main(Exception Erro, string AppPathForm)
        {
            string lMSGEntrada, lMRetorno;

            lMSGEntrada = FazTipo(Erro.Message);

            if (lDb == true)
                lMRetorno = Mensagem(lMSGEntrada);
            else
                lMRetorno = lMSGEntrada;

            lMRetorno = lMRetorno.Replace("'", " ");

            RegistraErro(Erro.Source.ToString()+ " :: " + Erro.TargetSite.Name + " :: " + lMRetorno + " :: " + Erro.StackTrace);

            return lMRetorno;
        
        
        }

        #endregion

        #region Metodos Internos

        /// <summary>
        /// Fill with start 0 and max 0 loads every row. The message is taken from the second column
        /// of the first row.
        /// </summary>
        private string Mensagem(string NomeConstraint)
        {
            DataSet lds;
            SqlCommand cmdConstraintSel = new SqlCommand("Execute Sp_SYS_ConstrainsConsDS @NomeConstraint", lConn);
            cmdConstraintSel.Parameters.AddWithValue("@NomeConstraint", (object)NomeConstraint ?? DBNull.Value);
            SqlDataAdapter daConstraint = new SqlDataAdapter();
            cmdConstraintSel.CommandType = CommandType.Text;
            daConstraint.SelectCommand = cmdConstraintSel;
            lds = new DataSet("GERAL");
            // The connection is null only after the parameterless constructor. A connection opened
            // here is closed after the fill.
            if (daConstraint.SelectCommand.Connection == null)
                {
                    SqlConnection StringCnn = new SqlConnection();
                    StringCnn.ConnectionString = ConfigurationManager.ConnectionStrings["StringDeConexao"].ConnectionString;
                    StringCnn.Open();
                    daConstraint.SelectCommand.Connection = StringCnn;
                    daConstraint.Fill(lds, 0, 0, "GERAL");
                    StringCnn.Close();
                }
                else
                    daConstraint.Fill(lds, 0, 0, "GERAL");
            

            string Retorno;
            if (lds.Tables[0].Rows.Count > 0)
            {

                Retorno = lds.Tables[0].Rows[0].ItemArray[1].ToString();

            }
            else
            {
                // An unknown constraint name gives a notice that contains the name, so the caller
                // still gets a message.
                Retorno = "OBS: Mensagem não cadastrada no banco de dados --> " + NomeConstraint;
            }

            cmdConstraintSel.Dispose();
            daConstraint.Dispose();

            return Retorno;
        }


        #endregion

    }
}
