/*
 * Holds the data types for an AI media proposal (proposal, transcript and SHA-256 hex) and for AI
 * pilot feature switches.
 */
using System.Security.Cryptography;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;
public sealed record AiMediaProposal(string Proposal, string Transcript, string Sha256Hex);
public sealed class AiPilotSettings { public bool HelpEnabled {get;set;} public bool ReportEnabled {get;set;} public bool OrderEnabled {get;set;} }
