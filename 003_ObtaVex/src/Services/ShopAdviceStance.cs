/*
 * Labels a piece of shop advice as do, do not, or watch.
 */
namespace ObtaVex.Services;

public enum ShopAdviceStance { Do, DoNot, Watch }
