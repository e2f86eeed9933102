// The SydeTor.Brain namespace that EvidenceCaseReview imports; no type of it is used yet.
namespace SydeTor.Brain;
